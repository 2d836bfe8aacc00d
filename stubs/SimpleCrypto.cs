// Stand-in for AES.SimpleCrypto, a library that no registry serves. Real AES-CBC with the UTF-8
// bytes of pass as the key and a zero IV, so the same text and pass always give the same Base64
// output: wallets are looked up by their encrypted IBAN.
using System;
using System.Security.Cryptography;
using System.Text;

namespace AES
{
    public static class SimpleCrypto
    {
        public static string Encrypt(string text, string pass)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(transform(pass, true, data));
        }

        public static string Decrypt(string text, string pass)
        {
            byte[] data = Convert.FromBase64String(text);
            return Encoding.UTF8.GetString(transform(pass, false, data));
        }

        private static byte[] transform(string pass, bool encrypt, byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(pass);
                aes.IV = new byte[16];
                using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    return t.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }
    }
}
