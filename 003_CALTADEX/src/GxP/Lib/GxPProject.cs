/*
 * Lists the events that drive GxPProjectTransition and the schema version constants.
 */
using System.Security.Cryptography;

namespace CALTADEX.GxP.Lib {
    public enum GxPProjectEvent
    {
        Unknown,
        Create,
        QCFail,
        QCPass,
        Checkout,
        CheckoutReadonly,
        Checkin,
        CancelCheckout,
        CancelCheckoutReadonly,
        Signoff,
        Reject,
        Reopen,
        RequestSignoff,
        CancelSignoffRequest,
        PerformIntegration
    };

    /// <summary>
    /// N equals the value of the newest SV member, Release_v4 = 5.
    /// </summary>
    public static class SCHEMA_VERSION {

        public const int N = 5;

        public enum SV { InitialTestingVersion = 1, Release_v1 = 2, Release_v2_Calibration = 3, Release_v3 = 4, Release_v4 = 5 };

    }

}
