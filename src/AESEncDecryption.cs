using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace elriDor
{
    public class AESEncDecryption
    {
        /// <summary>
        /// Encrypts the clear text with pass as the key and returns AES.SimpleCrypto's result
        /// unchanged, so the output format and any exception are the library's.
        /// </summary>
        public string AesEncryptString(string valueToEncrypt, string pass)
        {

            // encrypt clear string valueToEncrypt with pass as key

            return AES.SimpleCrypto.Encrypt(valueToEncrypt, pass);

        }      
        
        /// <summary>
        /// Decrypts exactly like AesDecryptString.
        /// </summary>
        public string AESVerifyAndDecrypt(string valueToDecrypt, string pass)
        {

            // decrypt encrypted  string valueToDecrypt with pass as key

            return AES.SimpleCrypto.Decrypt(valueToDecrypt, pass);

        }
        
        /// <summary>
        /// Decrypts text produced by AesEncryptString, so the same pass must be used on both sides.
        /// </summary>
        public string AesDecryptString(string valueToDecrypt, string pass)
        {

            // decrypt encrypted  string valueToDecrypt with pass as key

            return AES.SimpleCrypto.Decrypt(valueToDecrypt, pass);

        }
        
    }
}
