using static CALTADEX.GxP.VersionControl.CFRXML;

namespace CALTADEX.GxP.VersionControl.MainWindowState
{
    public class EmergencySignIn : ConnectedState
    {
        public string user { get; set; }
        public string error { get; set; }
        public CFRUser[] permittedUsers { get; set; }
        public string alternateUser1 { get; set; }
        public string alternateUser2 { get; set; }
        /// <summary>
        /// Emergency access needs two alternate users, so at least two permitted users are
        /// required. This throws if permittedUsers is null.
        /// </summary>
        public bool enoughEmergencyCapableUsers { get { return permittedUsers.Length > 1; } }
    }

    public class LoggingIn : ConnectedState
    {
        public CFRUser user { get; set; }
    }

    public class LoggedIn : ConnectedState
    {
        public CFRUser user { get; set; }
        public CFRUser emergencyAlternateUser1 { get; set; }
        public CFRUser emergencyAlternateUser2 { get; set; }
    }
}
