/*
 * Application exception type that carries only the message string passed to its base.
 */
using System;

namespace CALTADEX.GxP.Client
{
	public class FlmLicenseRejection : ApplicationException
    {
        public FlmLicenseRejection(string err) : base(err) { }
    }
}
