using System;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Util
{
    /// <summary>
    /// Cloned connections have the password not obfuscated (because it comes changed in the configuration page). Thus, we need to downgrade the password type
    /// to text once the password has been stored is going to be erased.
    /// </summary>
    public class ContentCloneHelper<T> where T : ContentItem
    {
        private readonly Func<T, object[]> _passwordFieldsSelector;

        private IDalServiceFactory _dalServiceFactory;

        public ContentCloneHelper(IDalServiceFactory dalServiceFactory, Func<T, object[]> passwordFieldsSelector)
        {
            _dalServiceFactory = dalServiceFactory;
            _passwordFieldsSelector = passwordFieldsSelector;
        }

        /// <summary>
        /// Only for clones: where the posted password equals the original's hash, restores the
        /// original password. Both selectors must return fields in the same order and the same
        /// number of them.
        /// </summary>
        public void Deobfuscate(T item, Func<int, T> itemSelector)
        {
            if (!item.IsCloned) return;

            object[] passwords, originalPasswords;

            passwords = _passwordFieldsSelector(item);

            var originalItem = itemSelector(item.ClonedContentId);
            originalPasswords = _passwordFieldsSelector(originalItem);

            for (int i = 0; i < passwords.Length; i++)
            {
                // Every field is cast to LoginInformation, so any other field type throws here.
                DeobfuscatePassword((LoginInformation)passwords[i], (LoginInformation)originalPasswords[i]);
            }
        }

        /// <summary>
        /// Copies content source metadata from the original to the clone; the clone needs its own
        /// Id first.
        /// </summary>
        public void RunPostCloningOperation(T item, Func<int, T> itemSelector)
        {
            if (!item.IsCloned) return;

            var originalItem = itemSelector(item.ClonedContentId);

            int originalContentId = originalItem.Id, afterContentId = item.Id;

            var metadataPropertyService = _dalServiceFactory.GetContentSourceMetadataPropertyService();
            metadataPropertyService.CloneContentSourceMetadata(originalContentId, afterContentId);
        }

        private void DeobfuscatePassword(LoginInformation loginInfo, LoginInformation originalLoginInfo)
        {
            // The clone gets the original's password and flag back only for text login whose value
            // still matches the original's hash.
            if (loginInfo.AuthenticationType == AuthenticationMode.AlternateCredentials &&
                loginInfo.Password == WebAppUtils.GetPasswordHash(originalLoginInfo.Password))
            {
                loginInfo.Password = originalLoginInfo.Password;
                loginInfo.EncryptionFlag = originalLoginInfo.EncryptionFlag;
            }
            else
                loginInfo.EncryptionFlag = null;
        }
    }
}
