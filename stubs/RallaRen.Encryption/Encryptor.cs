// Stand-in for the maker's RallaRen.Encryption library (not served by any registry): encrypts
// stored secrets with the machine's data protection (DPAPI, LocalMachine scope; Mono keeps its
// key under its shared key store), written as Base64. Only the members the callers use.
using System;
using System.Security.Cryptography;
using System.Text;

namespace RallaRen.Encryption
{
    public static class Encryptor
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RallaRen.Encryption");

        /// <summary>
        /// True when this machine can protect data.
        /// </summary>
        public static bool IsConfigured => TryEncrypt("x", out _);

        public static string Encrypt(string text)
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        public static string Decrypt(string encryptedText)
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }

        public static bool TryEncrypt(string text, out string encryptedText)
        {
            try
            {
                encryptedText = text == null ? null : Encrypt(text);
                return encryptedText != null;
            }
            catch (Exception)
            {
                encryptedText = null;
                return false;
            }
        }

        /// <summary>
        /// Gives null and false for text that is not a secret of this machine (for example plain text).
        /// </summary>
        public static bool TryDecrypt(string encryptedText, out string text)
        {
            try
            {
                text = string.IsNullOrEmpty(encryptedText) ? null : Decrypt(encryptedText);
                return text != null;
            }
            catch (Exception)
            {
                text = null;
                return false;
            }
        }
    }
}
