/*
 * Checks a Windows password and returns the outcome as a CFRPasswordValidationResult, choosing the
 * check by the user's type and domain. validateWindowsUser is the entry point: a Windows user
 * whose domain is "." goes to a LogonUser call against the local account database, any other
 * Windows user is checked against the named domain, and a local-machine user is checked against
 * the machine named in its domain field. Each check runs on a thread-pool task. A rejected
 * password comes back as validated = false with a reason rather than as an exception. UserExists
 * separately searches the domain for an account name.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Client
{
    internal static class AD
    {
        /// <summary>
        /// Win32 LogonUser; SetLastError lets Marshal.GetLastWin32Error read the failure code after
        /// a false return.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LogonUser(string __pszUserName, string __pszDomain, string __pszPassword, int __dwLogonType, int __dwLogonProvider, out nint __phToken);

        /// <summary>
        /// Releases the token handle that LogonUser returns.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(nint __hObject);

        /// <summary>
        /// The "." test must come before the general Windows-user branch, or local accounts would
        /// be sent to a domain lookup. Any other user type is rejected without a call.
        /// </summary>
        public static Task<CFRPasswordValidationResult> validateWindowsUser(GxPUser u, string pass)
        {
            if (u.userType == GxPUserType.__windows_user && u.domain == ".")
            {
                return validateLegacyLocalWindowsPassword(u.name, pass);
            }
            else if (u.userType == GxPUserType.__windows_user)
            {
                return validateADPassword(u.name, pass, u.domain);
            }
            else if (u.userType == GxPUserType.__local_machine_user)
            {
                return validateLocalWindowsPassword(u.domain, u.name, pass);
            }
            else
            {
                return Task.FromResult(new CFRPasswordValidationResult { validated = false, reason = "Not a windows user" });
            }
        }




        /// <summary>
        /// Runs the lookup on a task, so the caller is not blocked while the domain controller is
        /// contacted.
        /// </summary>
        public static Task<CFRPasswordValidationResult> validateADPassword(string user, string pass, string domain)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The context binds with the same user and password it is about to check, so a
                    // bad password can fail here and land in the catch blocks instead of returning
                    // false.
                    using (var pc = new PrincipalContext(ContextType.Domain, domain, user, pass))
                    {
                        var valid = pc.ValidateCredentials(user, pass);
                        return new CFRPasswordValidationResult { validated = valid, reason = valid ? null : "Login Failed" };
                    }
                }
                catch (System.DirectoryServices.AccountManagement.PrincipalServerDownException)
                {
                    return new CFRPasswordValidationResult { validated = false, reason = "Login Failed" };
                }
                catch (System.Exception ex)
                {
                    return new CFRPasswordValidationResult { validated = false, reason = ex.Message };
                }
            });
        }

        /// <summary>
        /// Values match the Win32 LOGON32_LOGON_* constants; only LOGON32_LOGON_NETWORK is used in
        /// this class.
        /// </summary>
        public enum LogonType : int
        {
            LOGON32_LOGON_INTERACTIVE = 2,
            LOGON32_LOGON_NETWORK = 3,
            LOGON32_LOGON_BATCH = 4,
            LOGON32_LOGON_SERVICE = 5,
            LOGON32_LOGON_UNLOCK = 7,
            LOGON32_LOGON_NETWORK_CLEARTEXT = 8,
            LOGON32_LOGON_NEW_CREDENTIALS = 9
        }

        /// <summary>
        /// Values match the Win32 LOGON32_PROVIDER_* constants; only the default provider is used
        /// here.
        /// </summary>
        public enum LogonProvider : int
        {
            LOGON32_PROVIDER_DEFAULT = 0,
            LOGON32_PROVIDER_WINNT35 = 1,
            LOGON32_PROVIDER_WINNT40 = 2,
            LOGON32_PROVIDER_WINNT50 = 3
        }

        /// <summary>
        /// Calls LogonUser with domain "." and a network logon, which checks the password without
        /// opening an interactive session.
        /// </summary>
        public static Task<CFRPasswordValidationResult> validateLegacyLocalWindowsPassword(string user, string pass)
        {
            return Task.Run(() =>
            {
                IntPtr token = IntPtr.Zero;
                // Failure is either a false return or a zero token, and both report the last Win32
                // error code in the reason.
                if (!LogonUser(user, ".", pass, (int)LogonType.LOGON32_LOGON_NETWORK, (int)LogonProvider.LOGON32_PROVIDER_DEFAULT, out token) || token == IntPtr.Zero)
                {
                    return new CFRPasswordValidationResult { validated = false, reason = $"Logon Failed, error code {Marshal.GetLastWin32Error()}" };
                }
                else
                {
                    // The token only proves that the logon succeeded, so it is closed at once.
                    CloseHandle(token);
                    return new CFRPasswordValidationResult { validated = true };
                }
            });
        }


        /// <summary>
        /// The machine name comes from the user's domain field (see validateWindowsUser). Any
        /// exception becomes a failed result carrying its message.
        /// </summary>
        public static Task<CFRPasswordValidationResult> validateLocalWindowsPassword(string machine, string user, string pass)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var pc = new PrincipalContext(ContextType.Machine, machine))
                    {
                        var valid = pc.ValidateCredentials(user, pass);
                        return new CFRPasswordValidationResult { validated = valid, reason = valid ? null : "Invalid Credentials" };
                    }
                }
                catch (System.Exception ex)
                {
                    return new CFRPasswordValidationResult { validated = false, reason = ex.Message };
                }
            });
        }

        /// <summary>
        /// Lists every user principal in the domain and compares SamAccountName ignoring case, as
        /// the directory does. The cost grows with the size of the directory.
        /// </summary>
        public static Task<bool> UserExists(string domain, string windowsUsernmame)
        {
            return Task.Run(() =>
            {
                using var pc = new PrincipalContext(ContextType.Domain, domain);
                using var up = new UserPrincipal(pc);
                using var ps = new PrincipalSearcher(up);
                using var found = ps.FindAll();
                foreach (var r in found)
                {
                    // Disposes each enumerated principal at the end of its loop pass.
                    using var principal = r;
                    if (string.Equals(r.SamAccountName, windowsUsernmame, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            });
        }
    }

}
