using System;
using System.Security.Cryptography;
using System.Text;

namespace MekmAes
{
    /// <summary>
    /// AES with a random IV that is stored before the ciphertext. A wrong key or bad data throws.
    /// </summary>
    public class MekmCrypt : IDisposable
    {
        /// <summary>
        /// The default key that the program loads; null while none is loaded.
        /// </summary>
        public static byte[] K;

        private Aes aes = Aes.Create();

        /// <summary>
        /// Works with a user's key (key1 or key2).
        /// </summary>
        public MekmCrypt(byte[] Key)
        {
            aes.Key = Key;
        }

        /// <summary>
        /// Works with the default key <see cref="K"/>, whatever Legacy says.
        /// </summary>
        public MekmCrypt(bool Legacy)
            : this(K)
        {
        }

        public byte[] Encrypt(byte[] Data)
        {
            aes.GenerateIV();
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] code = encryptor.TransformFinalBlock(Data, 0, Data.Length);
                byte[] result = new byte[aes.IV.Length + code.Length];
                aes.IV.CopyTo(result, 0);
                code.CopyTo(result, aes.IV.Length);
                return result;
            }
        }

        public byte[] Decrypt(byte[] Data)
        {
            byte[] iv = new byte[aes.BlockSize / 8];
            Array.Copy(Data, iv, iv.Length);
            using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, iv))
                return decryptor.TransformFinalBlock(Data, iv.Length, Data.Length - iv.Length);
        }

        /// <summary>
        /// Decrypts a stored name: Base64 of the encrypted UTF-8 text, whatever Legacy says.
        /// </summary>
        public string Decrypt(string Text, bool Legacy)
        {
            return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(Text)));
        }

        public void Dispose()
        {
            if (aes != null)
            {
                aes.Dispose();
                aes = null;
            }
        }
    }
}
