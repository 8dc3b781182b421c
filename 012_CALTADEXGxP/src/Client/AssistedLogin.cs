/*
 * Maps an input code to one entry of a fixed key table by summing its SHA-1 digest bytes, or picks
 * an entry at random.
 */
using System.Security.Cryptography;
using System.Text;

namespace CALTADEX.GxP.Client
{
    internal static class AssistedLogin
    { 
        public static string GetComplementCode(string inputCode)
        {
           using(var sha1 = System.Security.Cryptography.SHA1.Create())
            {
               sha1.ComputeHash(Encoding.UTF8.GetBytes(inputCode));
               var hash = sha1.Hash;

               int sum = 0;
               foreach (var b in hash)
                   sum += b;

               // Twenty digest bytes sum to at most 5100, so this cannot overflow; for example, a
               // sum of 1021 gives 1021 % 4 = 1.
               int index = sum % keys.Length;

               return keys[index];
            }
        }

        public static string RandomKey()
        {
            // The upper bound is exclusive, so any table index can be drawn.
            int index = RandomNumberGenerator.GetInt32(keys.Length);
            return keys[index];
        }

        static readonly string[] keys =
{
    "AAAA-AAAA-AAAA-0001", "AAAA-AAAA-AAAA-0002", "AAAA-AAAA-AAAA-0003", "AAAA-AAAA-AAAA-0004"
};
    }
}
