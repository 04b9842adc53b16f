/*
 * AES (CBC, PKCS7) for single values. The key may be anything convertible to a string; it is hashed
 * with SHA-256 into a 256-bit key. The IV travels as a Base64 string, and so does the cipher text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CORE.Encryption
{
    public static class AES
    {
        public static string CreateStringIV()
        {
            using (var aes = Aes.Create())
            {
                aes.GenerateIV();
                return Convert.ToBase64String(aes.IV);
            }
        }

        public static string EncryptToString(string value, object key, string iv)
        {
            using (var aes = Create(key, iv))
            using (var encryptor = aes.CreateEncryptor())
            {
                var plain = Encoding.UTF8.GetBytes(value ?? string.Empty);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static T DecryptToType<T>(object value, object key, object iv)
        {
            using (var aes = Create(key, Convert.ToString(iv)))
            using (var decryptor = aes.CreateDecryptor())
            {
                var cipher = Convert.FromBase64String(Convert.ToString(value));
                var text = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                return (T)Convert.ChangeType(text, typeof(T));
            }
        }

        private static Aes Create(object key, string iv)
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(Convert.ToString(key)));
            aes.IV = Convert.FromBase64String(iv);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
