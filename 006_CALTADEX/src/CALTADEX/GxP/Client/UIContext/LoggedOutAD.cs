/*
 * ConnectedState whose username and static domain come from the account running the process, read
 * on each access.
 */
using System;

namespace CALTADEX.GxP.Client.UIContext;

public class LoggedOutAD : ConnectedState
{
    public override string? username => Environment.UserName;
    public static string domain => Environment.UserDomainName;
    public string? error { get; set; }
}
