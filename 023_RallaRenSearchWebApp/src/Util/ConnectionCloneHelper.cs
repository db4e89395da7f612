using System;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Util
{
    /// <summary>
    /// Cloned connections have the password not obfuscated (because it comes changed in the configuration page). Thus, we need to downgrade the password type
    /// to text once the password has been stored is going to be erased.
    /// </summary>
    public class ConnectionCloneHelper<T> where T : ConnectionItem
    {
        private readonly Func<T, object[]> _passwordFieldsSelector;

        private IDalServiceFactory _dalServiceFactory;

        public ConnectionCloneHelper(IDalServiceFactory dalServiceFactory, Func<T, object[]> passwordFieldsSelector)
        {
            _dalServiceFactory = dalServiceFactory;
            _passwordFieldsSelector = passwordFieldsSelector;
        }

        /// <summary>
        /// Only for clones: restores original passwords where the posted value is still the
        /// original's hash. Both selectors must return matching fields in the same order.
        /// </summary>
        public void Deobfuscate(T item, Func<int, T> itemSelector)
        {
            if (!item.IsCloned) return;

            object[] passwords, originalPasswords;

            passwords = _passwordFieldsSelector(item);

            var originalItem = itemSelector(item.ClonedConnectionId);
            originalPasswords = _passwordFieldsSelector(originalItem);

            for (int i = 0; i < passwords.Length; i++)
            {
                // Fields of any other type are skipped.
                if (passwords[i] is LoginInformation)
                    DeobfuscateLoginInfo((LoginInformation)passwords[i], (LoginInformation)originalPasswords[i]);
                else if (passwords[i] is PasswordInformation)
                    DeobfuscatePasswordInfo((PasswordInformation)passwords[i], (PasswordInformation)originalPasswords[i]);
            }
        }

        /// <summary>
        /// Copies datastores, user mappings and group mappings from the original to the clone; the
        /// clone must already be saved with its own Id.
        /// </summary>
        public void RunPostCloningOperation(T item, Func<int, T> itemSelector)
        {
            if (!item.IsCloned) return;

            var originalItem = itemSelector(item.ClonedConnectionId);

            int originalConnectionId = originalItem.Id, afterConnectionId = item.Id;

            var mailbox = _dalServiceFactory.GetDatastoreService();
            mailbox.CloneConnectionDatastores(originalConnectionId, afterConnectionId);

            var userMapping = _dalServiceFactory.GetUserMappingService();
            userMapping.CloneConnectionUserMappings(originalConnectionId, afterConnectionId);

            var groupMapping = _dalServiceFactory.GetGroupMappingService();
            groupMapping.CloneConnectionGroupMappings(originalConnectionId, afterConnectionId);
        }

        /// <summary>
        /// Same as the content helper: restores the original only for text login with a matching
        /// hash, otherwise clears the flag.
        /// </summary>
        private void DeobfuscateLoginInfo(LoginInformation loginInfo, LoginInformation originalLoginInfo)
        {
            if (loginInfo.AuthenticationType == AuthenticationMode.AlternateCredentials &&
                loginInfo.Password == WebAppUtils.GetPasswordHash(originalLoginInfo.Password))
            {
                loginInfo.Password = originalLoginInfo.Password;
                loginInfo.EncryptionFlag = originalLoginInfo.EncryptionFlag;
            }
            else
                loginInfo.EncryptionFlag = null;
        }

        private void DeobfuscatePasswordInfo(PasswordInformation passwordInfo, PasswordInformation originalPasswordInfo)
        {
            // Deobfuscate the new (clone) password replacing it for the original beforecloning content. The password type is not checked
            // as when cloning we may want to change the password type from eg obfuscate PW to txt.
            if (passwordInfo.Password == WebAppUtils.GetPasswordHash(originalPasswordInfo.Password))
            {
                // Restores flag, encrypted state and password together so they stay consistent; if
                // nothing matches, no field is changed and the flag is not cleared.
                passwordInfo.EncryptionFlag = originalPasswordInfo.EncryptionFlag;
                passwordInfo.IsEncrypted = originalPasswordInfo.IsEncrypted;
                passwordInfo.Password = originalPasswordInfo.Password;
            }
        }
    }
}
