/*
 * Provides string-parsing helpers and the data types and hashing routines for a GxP layer: users,
 * projects, payloads, operation logs and salted password hashes. Parse wraps the framework
 * TryParse/Parse calls in three styles: a callback, a fallback default, or a throw. CFRCrypto
 * turns files and byte arrays into uppercase hex SHA-256 digests. It also creates and checks
 * passwords by hashing their UTF-8 bytes followed by a random salt. GxPOperation maps each project
 * event to the permission it requires, and GxPUser.hasPermission checks that permission as a bit
 * mask.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace CALTADEX
{
    namespace f
    {
        public static class Parse
        {
            /// <summary>
            /// On success fn receives the parsed value. On failure the original string goes to
            /// fail, or nothing happens when fail is null. Like the other overloads, it parses with
            /// the current culture.
            /// </summary>
            public static void int_32(string s, Action<int> fn, Action <string> fail = null) { if (Int32.TryParse(s, out var v)) { fn(v); } else fail?.Invoke(s); }
            /// <summary>
            /// Example: int_32("42", -1) returns 42, while int_32("abc", -1) and int_32(null, -1)
            /// both return -1.
            /// </summary>
            public static int    int_32(string s, int def)                                  { return Int32.TryParse(s, out var v) ? v : def; }
            /// <summary>
            /// Throws on null, malformed or out-of-range input instead of falling back.
            /// </summary>
            public static int    int_32(string s)                                           { return Int32.Parse(s); }
            public static void int_64(string s, Action<Int64> fn, Action<string> fail = null) { if (Int64.TryParse(s, out var v)) { fn(v); } else fail?.Invoke(s); }
            public static Int64  int_64(string s, Int64 def)                                  { return Int64.TryParse(s, out var v) ? v : def; }
            public static Int64  int_64(string s)                                             { return Int64.Parse(s); }

            /// <summary>
            /// Decimal separators follow the current culture, so "1,5" and "1.5" can give different
            /// results on different machines.
            /// </summary>
            public static void real_32(string s, Action<float> fn, Action<string> fail = null) { if (float.TryParse(s, out var v)) { fn(v); } else fail?.Invoke(s); }
            public static float  real_32(string s, float def)                                  { return float.TryParse(s, out var v) ? v : def; }
            public static void real_64(string s, Action<double> fn, Action<string> fail = null) { if (double.TryParse(s, out var v)) { fn(v); } else fail?.Invoke(s); }
            public static double real_64(string s, double def)                                  { return double.TryParse(s, out var v) ? v : def; }
            
            public static void boolean(string s, Action<bool> fn, Action<string> fail = null) { if (bool.TryParse(s, out var v)) { fn(v); } else fail?.Invoke(s); }
            public static bool   boolean(string s, bool def)                                   { return bool.TryParse(s, out var v) ? v : def; }
            public static bool   boolean(string s)                                             { return bool.Parse(s); }

            /// <summary>
            /// Enum.TryParse is case-sensitive here and also accepts numeric strings, including
            /// numbers that match no named member.
            /// </summary>
            public static T enumeration<T>(string value, T def) where T : struct => Enum.TryParse<T>(value, out T ev) ? ev : def;
        }
    }
}

// Library layer for GxP stuff
namespace CALTADEX.GxP.Lib
{
    public class CFRPasswordValidationResult
    {
        public bool validated { get; set; }
        public string reason { get; set; }
        public GxPUserType userType { get; set; }
    }
    
    public class CFRHashedPassword
    {
        public byte[] passwordHash { get; set; }
        public byte[] salt { get; set; }
        /// <summary>
        /// Shared placeholder with empty hash and salt. hashesMatch against it is always false,
        /// because the 32-byte computed hash never equals an empty array.
        /// </summary>
        public static readonly CFRHashedPassword none = new CFRHashedPassword { passwordHash = Array.Empty<byte>(), salt = Array.Empty<byte>(), };
    }

    public static class CFRCrypto
    {
        public static string fileHash(string file)
        {
            // Both the file stream and the hasher are disposed once the 64-character hex string is
            // built.
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");            
        }

        /// <summary>
        /// Hashes from the stream's current position to its end. The caller keeps ownership of the
        /// stream, which is not disposed here.
        /// </summary>
        public static string fileHash(Stream file)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");            
        }

        public static string bytesHash(byte[] bytes) 
            => BitConverter.ToString(SHA256.HashData(bytes)).Replace("-", "");

        /// <summary>
        /// A new 16-byte salt is drawn on every call, so hashing the same password twice gives
        /// different hashes. Both hash and salt must be stored to verify later.
        /// </summary>
        public static CFRHashedPassword hash(string password)
        {
            var salt = dispenseSalt(16);
            return new CFRHashedPassword { 
                passwordHash = hash(Encoding.UTF8.GetBytes(password), salt), 
                salt = salt
            };
        }
        
        /// <summary>
        /// Re-hashes the input with the stored salt and compares the result. A null reference
        /// throws before any comparison.
        /// </summary>
        public static bool hashesMatch(string input, CFRHashedPassword reference) 
            => CompareByteArrays(
                    hash(Encoding.UTF8.GetBytes(input), reference.salt),
                    reference.passwordHash);

        /// <summary>
        /// Hashes the password bytes followed by the salt bytes in one SHA-256 pass. Example: "ab"
        /// with a 16-byte salt gives an 18-byte buffer, with the salt at offsets 2 to 17.
        /// </summary>
        private static byte[] hash(byte[] plainText, byte[] salt) {
            byte[] plainTextWithSaltBytes = new byte[plainText.Length + salt.Length];

            for (int i = 0; i < plainText.Length; i++)
                plainTextWithSaltBytes[i] = plainText[i];

            for (int i = 0; i < salt.Length; i++)
                plainTextWithSaltBytes[plainText.Length + i] = salt[i];

            return System.Security.Cryptography.SHA256.HashData(plainTextWithSaltBytes);
        }

        private static byte[] dispenseSalt(int size)
            => RandomNumberGenerator.GetBytes(size);

        /// <summary>
        /// The comparison time depends only on length, not on where the bytes differ. Arrays of
        /// different length compare false.
        /// </summary>
        private static bool CompareByteArrays(byte[] a, byte[] b)
            => CryptographicOperations.FixedTimeEquals(a, b);
    }
    
    public record GxPSetupVals(bool mandatoryApprovalComment, long passwordExpireDays, long passwordMinLength, bool passwordMixedCase, bool passwordNonAlpha, bool passwordPreventRepeats, int passwordLockCount, int dbver, bool qc);
    
    public record GxPUser(bool active, GxPPermissions permissions, GxPUserType userType, string name, string domain, int loginFails)
    {
        /// <summary>
        /// Placeholder user: active, no permissions, Internal type, empty name and domain.
        /// </summary>
        public static readonly GxPUser none = new GxPUser(true, GxPPermissions.None, GxPUserType.Internal, "", "", 0); 
        /// <summary>
        /// Windows users display their domain. Every other type, including WindowsLocal, displays
        /// its enum name.
        /// </summary>
        public string userTypeDisp => userType == GxPUserType.Windows ? domain : userType.ToString();

        /// <summary>
        /// Requires every bit of p to be set. Asking for two combined flags fails if the user holds
        /// only one of them.
        /// </summary>
        public bool hasPermission(GxPPermissions p) => (permissions & p) == p;

        public static bool isWindows(GxPUserType userType) => userType == GxPUserType.Windows || userType == GxPUserType.WindowsLocal; 
        public static bool isBuiltin(GxPUserType userType) => userType == GxPUserType.Internal;
    }
    
    public class GxPProject
    {
        public string name { get; set; }
        public string id { get; set; }
        public string notes { get; set; }
        public GxPProjectState state { get; set; }
        public DateTime createdTimestamp { get; set; }
        
        /// <summary>
        /// States that count as checked out, covering readonly, QC, signoff, complete and empty
        /// variants.
        /// </summary>
        public static readonly GxPProjectState[] checkedOutStates = new GxPProjectState[] {
            GxPProjectState.SignoffCheckedOutReadonly,
            GxPProjectState.QCCheckedOut,
            GxPProjectState.QCCheckedOutReadonly,
            GxPProjectState.CheckedOut,
            GxPProjectState.CheckedOutReadonly,
            GxPProjectState.CompleteCheckedOut,
            GxPProjectState.EmptyCheckedOut,
        };
    }
    
    public class GxPPayload
    {
        public string id { get; set; }
        public string hash { get; set; }
        public DateTime timestamp { get; set; }
        public string user { get; set; }
        /// <summary>
        /// Placeholder payload with empty strings and DateTime.MinValue as its timestamp.
        /// </summary>
        public static readonly GxPPayload none = new GxPPayload { hash = "", id = "", timestamp = DateTime.MinValue, user = ""};
    }
    
    public record GxPOperation  (
        GxPProjectEvent operation, 
        string user, 
        DateTime timestamp, 
        string payloadID,
        string projectID,
        string notes,
        string machine,
        string osuser,
        string localpath,
        string extendedNotes
    ) { 
        /// <summary>
        /// An exact enum name, or a numeric string, parses first. The text "Add" then maps to
        /// Create, and anything else becomes Unknown.
        /// </summary>
        public static GxPProjectEvent parseProjectEvent(string ev) => Enum.TryParse<GxPProjectEvent>(ev, out var evt) ? evt : ev == "Add" ? GxPProjectEvent.Create : GxPProjectEvent.Unknown;
        /// <summary>
        /// Events missing from the table, such as Unknown, require GxPPermissions.None.
        /// </summary>
        public static GxPPermissions requiredPermission(GxPProjectEvent e) => relevantPermissions.TryGetValue(e, out var p) ? p : GxPPermissions.None;
        public static readonly IDictionary<GxPProjectEvent, GxPPermissions> relevantPermissions = new Dictionary<GxPProjectEvent, GxPPermissions>() {
            {GxPProjectEvent.CancelCheckout, GxPPermissions.Checkout},
            {GxPProjectEvent.Checkin, GxPPermissions.Checkout},
            {GxPProjectEvent.Checkout, GxPPermissions.Checkout},
            {GxPProjectEvent.CheckoutReadonly, GxPPermissions.CheckoutReadOnly},
            {GxPProjectEvent.CancelCheckoutReadonly, GxPPermissions.CheckoutReadOnly},
            {GxPProjectEvent.Create, GxPPermissions.AddProject},
            {GxPProjectEvent.QCFail, GxPPermissions.QC},
            {GxPProjectEvent.QCPass, GxPPermissions.QC},
            {GxPProjectEvent.Reject, GxPPermissions.Approve},
            {GxPProjectEvent.Signoff, GxPPermissions.Approve},
            {GxPProjectEvent.Reopen, GxPPermissions.Approve},
            {GxPProjectEvent.RequestSignoff, GxPPermissions.Checkout},
            {GxPProjectEvent.CancelSignoffRequest, GxPPermissions.Checkout}
        };
    }
    
    /// <summary>
    /// The primary-constructor arguments are copied once into properties whose setters are private.
    /// </summary>
    public class GxPProjectLog(GxPProject p, GxPOperation[] l)
    {
        public GxPProject project { get; private set; } = p;
        public GxPOperation[] log { get; private set; } = l;
    }
}
