using System;
using System.Security.Cryptography;
using System.Text;

namespace Swiss {

    /// <summary>
    /// The secret and the salt that EncryptIt derives its key and IV from. The program that uses
    /// the library makes it and hands it in.
    /// </summary>
    public class SaltAndKeys {
        /// <summary>
        /// Initializes a new instance of the SaltAndKeys class.
        /// </summary>
        /// <param name="aSecret">The secret (password) the key is derived from.</param>
        /// <param name="aSalt">The salt, at least 8 bytes.</param>
        public SaltAndKeys(string aSecret, byte[] aSalt) {
            Secret = aSecret;
            Salt = aSalt;
        }

        public string Secret { get; private set; }

        public byte[] Salt { get; private set; }
    }

    /// <summary>
    /// Encrypts and decrypts strings with AES, key and IV derived from a SaltAndKeys.
    /// </summary>
    public class EncryptIt : IDisposable {
        private Aes fAes = Aes.Create();

        /// <summary>
        /// Initializes a new instance of the EncryptIt class.
        /// </summary>
        /// <param name="aSaltAndKeys">The secret and salt to derive the key and IV from.</param>
        public EncryptIt(SaltAndKeys aSaltAndKeys) {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(aSaltAndKeys.Secret, aSaltAndKeys.Salt, 1000)) {
                fAes.Key = derive.GetBytes(fAes.KeySize / 8);
                fAes.IV = derive.GetBytes(fAes.BlockSize / 8);
            }
        }

        /// <summary>
        /// Returns the encrypted text as Base64, so it fits on one ini line.
        /// </summary>
        /// <param name="aText">The plain text.</param>
        public string Encrypt(string aText) {
            using (ICryptoTransform encryptor = fAes.CreateEncryptor()) {
                byte[] plain = Encoding.UTF8.GetBytes(aText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// Returns the plain text of a Base64 text made by Encrypt. Throws CryptographicException
        /// when the text was encrypted with another SaltAndKeys.
        /// </summary>
        /// <param name="aText">The encrypted text.</param>
        public string Decrypt(string aText) {
            using (ICryptoTransform decryptor = fAes.CreateDecryptor()) {
                byte[] cipher = Convert.FromBase64String(aText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        /// <summary>
        /// Releases the algorithm.
        /// </summary>
        public void Dispose() {
            fAes.Dispose();
        }
    }
}
