/*
 * Provides one static string method, which returns an empty string for any input.
 */
using System.Security.Cryptography;

namespace SolsaFen
{
    public class ObderelEncrypt
    {
        public static string RenraroEncrypt(string src )
        {
            return "";
        }


    }
}
