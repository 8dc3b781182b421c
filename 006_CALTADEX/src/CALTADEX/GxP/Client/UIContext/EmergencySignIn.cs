/*
 * ConnectedState that has no username, so reading username throws NotSupportedException.
 */
using System;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Client.UIContext;

public class EmergencySignIn : ConnectedState
{
    public override string? username => throw new NotSupportedException();
    public string? user { get; set; }

    public string? error { get; set; }

    public GxPUser[] permittedUsers { get; set; }

    public string? alternateUser1 { get; set; }
    public string? alternateUser2 { get; set; }
    /// <summary>
    /// Needs permittedUsers set; two users gives true, one gives false.
    /// </summary>
    public bool enoughEmergencyCapableUsers => permittedUsers.Length > 1;
}
