/*
 * Prints a freshly generated random AES key and IV in the dash-separated hex format that
 * HexToBytes parses. Encrypt_Aes returns an empty string.
 */
using System;
using System.Security.Cryptography;

namespace AppContainer
{
    static class Program
    {
        static void Main()
        {
            using (Aes myAes = Aes.Create())
            {
                Console.WriteLine(BitConverter.ToString(myAes.Key)
                    + "  --- " + BitConverter.ToString(myAes.IV));
            }
        }

        public static string Encrypt_Aes(string data)
        {
            using (Aes myAes = Aes.Create())
            {
                return string.Empty;
            }
        }
    }
}
