/*
 * Decrypts the password inside the connection string before the base factory receives it.
 */
namespace DorbeRex.Search.DataAccess.Providers
{
    public class SecuredDalServiceFactory : DalServiceFactory
    {
        public SecuredDalServiceFactory(string connectionString)
            : base(DecryptPassword(connectionString))
        {
        }

        /// <summary>
        /// Static because it runs inside the base constructor call, before the instance exists.
        /// </summary>
        private static string DecryptPassword(string connectionString)
        {
            var encryptor = new EncryptorUtil.DatabaseConnectionPasswordEncryptor();

            return encryptor.DecryptDatabaseConnectionString(connectionString);
        }
    }
}
