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

            var result = AES.SimpleCrypto.Encrypt(valueToEncrypt, pass);
            
            return result;

        }      
        
        /// <summary>
        /// Decrypts exactly like AesDecryptString; the parameter takes the encrypted text despite
        /// its name.
        /// </summary>
        public string AESVerifyAndDecrypt(string valueToEncrypt, string pass)
        {

            // decrypt encrypted  string valueToDecrypt with pass as key

            string result = AES.SimpleCrypto.Decrypt(valueToEncrypt, pass);

            return result;

        }
        
        /// <summary>
        /// Decrypts text produced by AesEncryptString, so the same pass must be used on both sides.
        /// </summary>
        public string AesDecryptString(string valueToDecrypt, string pass)
        {

            // decrypt encrypted  string valueToDecrypt with pass as key

            var result = AES.SimpleCrypto.Decrypt(valueToDecrypt, pass);

            return result;

        }
        
    }
}
