using System;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.EncryptorUtil;
using static System.String;
using System.Security.Cryptography;
using RallaRen.Search.WebApp.Configuration;
using Microsoft.Data.SqlClient;

namespace RallaRen.Search.WebApp.Util
{
    public class PasswordObfuscator<T> where T : ItemBase
    {
        /// <summary>
        /// Id of the item that stands for the configuration database itself.
        /// </summary>
        const int ConfigDbId = -1;

        private readonly Func<T, object[]> _passwordFieldsSelector;
        private readonly Func<T, T> _originalItemRetriever;

        public PasswordObfuscator(Func<T, object[]> passwordFieldsSelector, Func<T, T> originalItemRetriever)
        {
            _passwordFieldsSelector = passwordFieldsSelector;
            _originalItemRetriever = originalItemRetriever;
        }

        public void Obfuscate(T item)
        {
            foreach (var passwordInfo in _passwordFieldsSelector(item)) ObfuscatePassword((dynamic)passwordInfo);
        }

        public void Deobfuscate(T item)
        {
            // A new item has nothing stored to compare against, so submitted passwords are kept as
            // typed.
            if (item.IsNew) return;

            var passwordInfos = _passwordFieldsSelector(item);
            var originalItem = _originalItemRetriever(item);
            var originalPasswordInfos = _passwordFieldsSelector(originalItem);
            // Pairs are matched by position, so the selector must return the same number of
            // objects, in the same order, for the edited item and the original item.
            for (var count = 0; count < passwordInfos.Length; count++)
                DeobfuscatePassword((dynamic)passwordInfos[count], (dynamic)originalPasswordInfos[count]);
        }

        private void ObfuscatePassword(LoginInformation loginInfo)
        {
            if (loginInfo.AuthenticationType == AuthenticationMode.AlternateCredentials) loginInfo.Password = WebAppUtils.GetPasswordHash(loginInfo.Password);
        }

        private void ObfuscatePassword(PasswordInformation passwordInfo)
        {
            if (passwordInfo.Password == null) return;

            passwordInfo.IsEncrypted = true;
            passwordInfo.Password = WebAppUtils.GetPasswordHash(passwordInfo.Password);
        }

        public void ObfuscatePassword(DatabaseConnectionItem dbInfo)
        {
            if (dbInfo.DatabaseAuthenticationType == DatabaseAuthenticationType.Impersonate)
            {
                dbInfo.Password = WebAppUtils.GetPasswordHash(dbInfo.Password);
            }
        }

        public void DeobfuscatePassword(DatabaseConnectionItem dbInfo, DatabaseConnectionPasswordEncryptor dbConnectionEncryptor, IDalServiceFactory dalServiceFactory, ISystemConfiguration systemConfiguration)
        {
            if(dbInfo.DatabaseAuthenticationType != DatabaseAuthenticationType.Impersonate) return;

            var submittedPassword = dbInfo.Password;

            // For Id -1 the current password is read from the decrypted configuration database
            // connection string, not from the DAL.
            if (dbInfo.Id == ConfigDbId)
            {
                // This is the configuration database.
                // We need to get the current password to verify the hash.
                var connectionString = dbConnectionEncryptor.DecryptDatabaseConnectionString(systemConfiguration.ConfigurationDatabaseConnectionString);
                var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
                var currentPassword = WebAppUtils.GetPasswordHash(connectionStringBuilder.Password);
                if (submittedPassword == currentPassword)
                {
                    dbInfo.Password = connectionStringBuilder.Password;
                }
            }
            else
            {
                var persistedPassword = dalServiceFactory.GetDatabaseConnectionService().Get(dbInfo.Id).Password;
                var persistedPasswordHash = WebAppUtils.GetPasswordHash(persistedPassword);
                if (submittedPassword == persistedPasswordHash)
                {
                    dbInfo.Password = persistedPassword;
                }
            }
        }

        private void DeobfuscatePassword(LoginInformation loginInfo, LoginInformation originalLoginInfo)
        {
            // An unchanged hash restores the stored password and its EncryptionFlag; any other
            // value is taken as a new password, and its EncryptionFlag is cleared to null.
            if (loginInfo.AuthenticationType == AuthenticationMode.AlternateCredentials && loginInfo.Password == WebAppUtils.GetPasswordHash(originalLoginInfo.Password))
            {
                loginInfo.Password = originalLoginInfo.Password;
                loginInfo.EncryptionFlag = originalLoginInfo.EncryptionFlag;
            }
            else loginInfo.EncryptionFlag = null; 
        }

        private void DeobfuscatePassword(PasswordInformation passwordInfo, PasswordInformation originalPasswordInfo)
        {
            // A mismatch means a new password was typed, so it is left as submitted, along with
            // its flags.
            if (passwordInfo.Password != WebAppUtils.GetPasswordHash(originalPasswordInfo.Password)) return;

            passwordInfo.EncryptionFlag = originalPasswordInfo.EncryptionFlag;
            passwordInfo.IsEncrypted = originalPasswordInfo.IsEncrypted;
            passwordInfo.Password = originalPasswordInfo.Password;
        }
    }
}
