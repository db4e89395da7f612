/*
 * Encrypts the password fields of an item before it is stored. The selector returns the item's
 * password-bearing objects, and dynamic dispatch picks the EncryptPassword overload for
 * LoginInformation or PasswordInformation at run time. For an existing item, the retriever
 * supplies the stored version, and a LoginInformation password is encrypted only when it differs
 * from that version. PasswordInformation uses its IsEncrypted flag instead. The selector must
 * return arrays of the same order and length for the item and its original.
 */
using System;
using DorbeRex.Search.DataAccess.Helpers;

namespace DorbeRex.Search.DataAccess.EncryptorUtil
{
    public class PasswordEncryptor<T> where T : ItemBase
    {
        private readonly Func<T, object[]> _passwordFieldsSelector;
        private readonly Func<T, T> _originalItemRetriever;

        public PasswordEncryptor(Func<T, object[]> passwordFieldsSelector, Func<T, T> originalItemRetriever)
        {
            this._passwordFieldsSelector = passwordFieldsSelector;
            this._originalItemRetriever = originalItemRetriever;
        }

        public void Encrypt(T item)
        {
            // The selector runs again on every pass, and an existing item's original is fetched
            // again for each index.
            for (int i = 0; i < _passwordFieldsSelector(item).Length; i++)
            {
                if (item.IsNew)
                {
                    EncryptPassword((dynamic)_passwordFieldsSelector(item)[i]);
                }
                else
                {
                    var originalItem = _originalItemRetriever(item);
                    var originalPassword = _passwordFieldsSelector(originalItem);
                    // Field i of the item is paired with field i of the original; a field of any
                    // other type finds no overload at run time.
                    EncryptPassword((dynamic)_passwordFieldsSelector(item)[i], (dynamic)originalPassword[i]);
                }
            }
        }

        private void EncryptPassword(LoginInformation loginInfo, LoginInformation originalItem)
        {
            // Only impersonation logins are encrypted. If the incoming password equals the stored
            // one, it was not edited and is already encrypted, so it is left alone.
            if (loginInfo.AuthenticationType == AuthenticationMode.Impersonate && PasswordIsChanged(loginInfo, originalItem))
            {
                loginInfo.Password = PasswordEncryption.Encrypt(loginInfo.Password);
                loginInfo.EncryptionFlag = "ENCRYPTED";
            }
        }
        private void EncryptPassword(LoginInformation loginInfo)
        {
            if (loginInfo.AuthenticationType == AuthenticationMode.Impersonate)
            {
                loginInfo.Password = PasswordEncryption.Encrypt(loginInfo.Password);
                loginInfo.EncryptionFlag = "ENCRYPTED";
            }
        }

        /// <summary>
        /// The original is ignored here; IsEncrypted alone prevents encrypting twice.
        /// </summary>
        private void EncryptPassword(PasswordInformation loginInfo, PasswordInformation originalItem)
        {
            if (loginInfo != null && !string.IsNullOrEmpty(loginInfo.Password) && !loginInfo.IsEncrypted)
            {
                loginInfo.Password = PasswordEncryption.Encrypt(loginInfo.Password);
                loginInfo.IsEncrypted = true;
            }
        }
        private void EncryptPassword(PasswordInformation loginInfo)
        {
            if (loginInfo != null && !string.IsNullOrEmpty(loginInfo.Password) && !loginInfo.IsEncrypted)
            {
                loginInfo.Password = PasswordEncryption.Encrypt(loginInfo.Password);
                loginInfo.IsEncrypted = true;
            }
        }

        /// <summary>
        /// A missing original counts as a change.
        /// </summary>
        private bool PasswordIsChanged(LoginInformation loginInfo, LoginInformation originalItem)
        {
            if (originalItem == null)
                return true;
            if (originalItem.Password != loginInfo.Password)
                return true;
            return false;
        }
    }
}
