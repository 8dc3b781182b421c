/*
 * Pairs a display name with a saved project query.
 */
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Client
{
    public class Filter
    {
        public string displayName { get; set; }
        public GxPProjectQuery query { get; set; }
    }
}
