/*
 * Carries a TLACS run's exit code and captured standard output.
 */
using System;

namespace CALTADEX.LicenseKit
{
    public class LicenseResult : ApplicationException
    {
        public int Code { get; set; }
        public string Output { get; set; }
    }
}
