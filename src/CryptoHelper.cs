using System;
using System.Security.Cryptography;
using System.Text;

namespace ATHENA.Integration
{
    /// <summary>
    /// menu.dat için şifreleme yardımcısı (AES; dosya metni Base64(IV + şifreli veri)).
    /// </summary>
    public static class CryptoHelper
    {
        private const string Passphrase = "MenuIntegration.menu.dat";
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("menu.dat-salt-v1");

        // The key is derived once from the passphrase and salt, so every install reads the same
        // menu.dat format.
        private static readonly byte[] Key = new Rfc2898DeriveBytes(Passphrase, Salt, 10000).GetBytes(32);

        /// <summary>Düz metni şifreler; her çağrıda yeni bir IV üretilir.</summary>
        public static string Encrypt(string plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (var enc = aes.CreateEncryptor())
                {
                    byte[] data = Encoding.UTF8.GetBytes(plain ?? "");
                    byte[] cipher = enc.TransformFinalBlock(data, 0, data.Length);
                    // The IV goes ahead of the cipher text so Decrypt can read it back.
                    byte[] all = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, all, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, all, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(all);
                }
            }
        }

        /// <summary>Encrypt ile üretilen metni çözer.</summary>
        public static string Decrypt(string encrypted)
        {
            // White space around the text (such as a trailing newline in the file) is ignored;
            // text that is not Base64 throws FormatException.
            byte[] all = Convert.FromBase64String((encrypted ?? "").Trim());
            using (var aes = Aes.Create())
            {
                int ivLength = aes.BlockSize / 8;
                // At least the IV and one block are needed; anything shorter is not such a cipher.
                if (all.Length < ivLength * 2)
                    throw new CryptographicException("Şifreli metin geçersiz.");
                byte[] iv = new byte[ivLength];
                Buffer.BlockCopy(all, 0, iv, 0, ivLength);
                aes.Key = Key;
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor())
                {
                    byte[] plain = dec.TransformFinalBlock(all, ivLength, all.Length - ivLength);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
