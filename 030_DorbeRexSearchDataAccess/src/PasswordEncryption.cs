/*
 * Wraps the Encryptor class for stored passwords in four static calls. Encrypt and Decrypt return
 * the text unchanged when it is null or empty, or when Encryptor is not configured; otherwise they
 * return the Encryptor result. TryEncrypt and TryDecrypt skip those checks and pass the text to
 * the Try methods. They fall back to the input when no output is produced.
 */
using RallaRen.Encryption;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.DataAccess
{
    public class PasswordEncryption
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(PasswordEncryption));

        public static bool IsConfigured => Encryptor.IsConfigured;

        public static string Encrypt(string text)
        {
            _logger.Trace("[Encrypt password] Encrypt the password.");
            // Empty input is returned as is, so "" stays "" and null stays null.
            if (string.IsNullOrEmpty(text)) return text;
            else if (!IsConfigured) return text;

            var encryptedPassword = Encryptor.Encrypt(text);
            _logger.Trace("[Encrypt password] The password was encrypted.");

            return encryptedPassword;
        }

        public static string TryEncrypt(string text)
        {
            _logger.Trace("[TryEncrypt password] Try to encrypt the password.");
            Encryptor.TryEncrypt(text, out string encryptedPassword);

            // The boolean result of TryEncrypt is not used; only a null out value triggers the
            // fallback to the plain text.
            return encryptedPassword ?? text;
        }

        public static string TryDecrypt(string encryptedText)
        {
            _logger.Trace("[TryDecrypt password] Try to decrypt the password.");
            Encryptor.TryDecrypt(encryptedText, out string decryptedPassword);

            // Works the same way as TryEncrypt: a null out value gives back the encrypted input.
            return decryptedPassword ?? encryptedText;
        }

        public static string Decrypt(string encryptedText)
        {
            _logger.Trace("[Decrypt password] Try to decrypt the password.");
            if (string.IsNullOrEmpty(encryptedText)) return encryptedText;
            else if (!IsConfigured) return encryptedText;

            var decryptedPassword = Encryptor.Decrypt(encryptedText);
            _logger.Trace("[Decrypt password] The password was decrypted.");

            return decryptedPassword;
        }
    }
}
