/*
 * Pairs an ADO.NET DbProviderFactory with an IDbProvider chosen from the same DbProviderType.
 * Connections, builders and adapters come from the factory, while connection-string and parameter
 * rules come from the provider. The constructor resolves both, and every other method delegates to
 * one of them. CreateConnectionStringBuilder also decrypts the login password in place before the
 * provider fills the builder.
 */
namespace DorbeRex.Search.Common.Providers
{
    using DorbeRex.Search.Common.Interfaces;
    using DorbeRex.Search.Common.Wrappers;
    using DorbeRex.Search.DataAccess;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Common;
    using System.Reflection;

    public class DbProviderFactoriesWrapper
    {
        private DbProviderFactory _dataProviderFactory;

        private IDbProvider _parameterFactory;

        public DbProviderFactoriesWrapper(DbProviderType dataProviderName)
        {
            // The factory's invariant name comes from the Description attribute on the enum
            // member; that name must be registered with DbProviderFactories or GetFactory throws.
            string dataName = GetDataProviderName(dataProviderName);

            _dataProviderFactory = DbProviderFactories.GetFactory(dataName);

            // Only SqlServer and ODBC pass here; any other type throws ArgumentException after the
            // factory lookup has already run.
            _parameterFactory = GetDbProvider(dataProviderName);
        }

        public DbConnection CreateConnection()
        {
            return _dataProviderFactory.CreateConnection();
        }

        public DbConnectionStringBuilder CreateConnectionStringBuilder(ConnectionInformation connInfo)
        {
            DbConnectionStringBuilder csb = _dataProviderFactory.CreateConnectionStringBuilder();

            // Decrypts into the caller's connInfo and flips the flag, so a second call with the
            // same object doesn't decrypt the plain password again.
            if (connInfo.DBLogin.EncryptionFlag == "ENCRYPTED")
            {
                connInfo.DBLogin.Password = PasswordEncryption.Decrypt(connInfo.DBLogin.Password);
                connInfo.DBLogin.EncryptionFlag = "DECRYPTED";
            }

            _parameterFactory.SetConnectionString(csb, connInfo);

            return csb;
        }

        public DbDataAdapter CreateDataAdapter()
        {
            return _dataProviderFactory.CreateDataAdapter();
        }

        public void SetSecurityIdParam(IDbCommand comd, string groupId)
        {
            _parameterFactory.SetSecurityIdParam(comd, groupId);
        }

        public void SetIdParams(IDbCommand comd, string id, string subid)
        {
            _parameterFactory.SetIdParams(comd, id, subid);
        }

        public void SetLastUpdateParam(IDbCommand comd, DateTime lastUpdateDate, string alternateDateFormat)
        {
            _parameterFactory.SetLastUpdateParam(comd, lastUpdateDate, alternateDateFormat);
        }

        private string GetDataProviderName(DbProviderType dataProvider)
        {
            MemberInfo[] memInfo = typeof(DbProviderType).GetMember(dataProvider.ToString());
            // A value with no named member gives an empty array and memInfo[0] throws; a member
            // without Description yields null.
            object[] attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
            return ((attributes.Length > 0) ? ((DescriptionAttribute) attributes[0]).Description : null);
        }

        private IDbProvider GetDbProvider(DbProviderType dataProviderName)
        {
            IDbProvider dbProvider;
            switch (dataProviderName)
            {
                case DbProviderType.SqlServer:
                    dbProvider = new SqlServerDbProvider();
                    break;
                case DbProviderType.ODBC:
                    dbProvider = new ODBCProvider();
                    break;
                default:
                    throw new ArgumentException("Unsupported dataPorvider");
            }

            return dbProvider;
        }
    }
}
