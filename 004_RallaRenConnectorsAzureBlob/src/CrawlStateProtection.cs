using System;
using System.Security.Cryptography;
using System.Text;

namespace RallaRen.Connectors.AzureBlob
{
    /// <summary>
    /// Provides functions to encrypt and decrypt the crawl state.
    /// </summary>
    public static class CrawlStateProtection
    {
        /// <summary>
        /// Used as a fix salt in the encryption.
        /// </summary>
        private static readonly string fixSalt = "<CRAWL_STATE_SALT>";

        /// <summary>
        /// Encrypt tokens.
        /// </summary>
        /// <param name="tokens"></param>
        /// <param name="authId"></param>
        /// <returns></returns>
        public static byte[] Encrypt(string tokens, string authId)
        {
            // The fixed salt plus the key form the DPAPI entropy; both must match exactly in
            // Decrypt, and only the same Windows user can unprotect the data.
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(tokens), Encoding.UTF8.GetBytes(fixSalt + authId), DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Decrypt tokens
        /// </summary>
        /// <param name="encryptedTokens"></param>
        /// <param name="authId"></param>
        /// <returns></returns>
        public static string Decrypt(byte[] encryptedTokens, string authId)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(encryptedTokens, Encoding.UTF8.GetBytes(fixSalt + authId), DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Calculates MD5 hash.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string CalculateHash(string text)
        {
            var data = new UTF8Encoding().GetBytes(text);
            // MD5 is used only to derive a stable folder name from the key, not to protect data.
            var hash = ((HashAlgorithm)CryptoConfig.CreateFromName("MD5")).ComputeHash(data);

            // BitConverter gives "AB-CD-…"; removing the dashes and lowering the case gives a
            // 32-character name.
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
        }
    }
}
