/*
 * Creates and upgrades a SQL Server database for this application in a fixed sequence.
 * CreateDatabase checks the server's master catalog, creates the database when absent, then calls
 * PrepareDatabaseForCH. That method deploys tables from a script file beside the assembly, loads
 * default data, applies numbered upgrade steps and records a connection row. Upgrade steps come
 * from embedded resources named DBScript plus a number, each either SQL batches or a type name run
 * as an IUpgradeStep, and each applied step adds a row to the Version table. The highest row in
 * that table is the database's version; the highest resource number is the target version, cached
 * per instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.EncryptorUtil;
using DorbeRex.Search.DataAccess.Upgrade;
using DorbeRex.Search.Logging;
using CommandType = System.Data.CommandType;

namespace DorbeRex.Search.Admin
{
  public class DatabaseManager : IDatabaseManager
  {
    /// <summary>
    /// Pattern used by GetCommands: the letters GO in any case followed by one whitespace
    /// character, which includes a line break.
    /// </summary>
    private const string SCRIPT_SPLIT_TEMLATE = @"GO[\n\s]";
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(DatabaseManager));
    /// <summary>
    /// Cache behind CurrentMajorVersion; 0 means not yet computed, so the resource scan runs on
    /// first use and its result is reused for the life of this instance.
    /// </summary>
    private int _currentMajorVersion = 0;

    /// <summary>
    /// Chosen by GetScriptSource from the resource extension: .sql content runs as SQL batches,
    /// .class content is a type name to instantiate.
    /// </summary>
    private enum UpgradeScriptType
    {
      Sql,
      CSharp
    }

    /// <summary>
    /// Throws only when the database exists and reports a nonzero version. An existing database
    /// with no Version table, or one whose version cannot be read, is prepared just like a new one.
    /// </summary>
    public void CreateDatabase(DatabaseConnectionItem dbInfo)
    {
      if (!CheckIfDbExists(dbInfo))
      {
        CreateDefaultDatabase(dbInfo);
      }
      else
      {
        int databaseCurrentVersion = 0;
        try
        {
          // GetVersion returns 0 on its own failures, so a failed read counts as an empty database
          // here.
          databaseCurrentVersion = GetVersion(dbInfo);
        }
        catch
        {
        }
        if (databaseCurrentVersion != 0)
        {
          throw new Exception("A database with the same name already exists on the specified server.");
        }
      }
      // newDb is true on both paths, including an existing empty database, so the 10 second pause
      // in PrepareDatabaseForCH happens on every call.
      PrepareDatabaseForCH(dbInfo, true);
    }

    /// <summary>
    /// Looks the name up in sys.databases over a master connection. Any failure, including a failed
    /// login, reports the database as missing, which sends CreateDatabase on to a CREATE DATABASE
    /// attempt.
    /// </summary>
    private bool CheckIfDbExists(DatabaseConnectionItem dbInfo)
    {
      bool exists = false;
      try
      {
        string query = "SELECT database_id FROM sys.databases WHERE Name  = @name";
        using (SqlConnection connection = OpenMasterConnection(dbInfo))
        {
          using (SqlCommand command = new SqlCommand(query, connection))
          {
            command.Parameters.AddWithValue("@name", (object)dbInfo.DatabaseName ?? DBNull.Value);
            object result = command.ExecuteScalar();
            int databaseId = 0;
            if (result != null)
            {
              // A non-numeric result leaves databaseId at 0, which counts as missing.
              int.TryParse(result.ToString(), out databaseId);
            }
            connection.Close();
            exists = databaseId > 0;
          }
        }
      }
      catch
      {
        exists = false;
      }
      return exists;
    }
    
    /// <summary>
    /// Opens its own connection from dbInfo.ConnectionString. It returns 0 both when no Version
    /// table or row exists and when connecting or reading fails; failures are logged as a warning.
    /// </summary>
    public int GetVersion(DatabaseConnectionItem dbInfo)
    {
      try 
      {
        using (SqlConnection con = OpenConnection(dbInfo))
        {
          return GetVersion(con);
        }
      }
      catch(Exception ex)
      {
        _logger.Warn($"Failed to retrieve the version for database with name:{dbInfo.DatabaseName}. Exception:{ex} ");
      }
      return 0;
    }

    
    /// <summary>
    /// Tables and default data are deployed first, then UpgradeDatabase reads the Version table and
    /// applies missing steps, then the connection row is inserted; an exception from any step stops
    /// the rest.
    /// </summary>
    public void PrepareDatabaseForCH(DatabaseConnectionItem dbInfo, bool newDb = false)
    {
      DeployDbTables(dbInfo);
      if (newDb)
      {
        // Pauses 10 seconds only for a new database; other callers go straight on.
        Thread.Sleep(10000);
      }
      // AdjustDatabaseSecurity has an empty body, so this call does nothing.
      AdjustDatabaseSecurity(dbInfo);
      UpgradeDatabase(dbInfo);
      AddConfigConnectionInNewConfigDatabase(dbInfo);
    }

    
    /// <summary>
    /// Returns true only when the version is 0 yet the database holds at least one table outside
    /// the sys schema. An empty database is prepared in place and false is returned; a database
    /// with a nonzero version returns false untouched. Errors while reading the version are not
    /// caught here.
    /// </summary>
    public bool CheckIfDatabaseIsUsedBySomeoneElse(DatabaseConnectionItem dbInfo)
    {
      int databaseCurrentVersion = 0;
      using(SqlConnection con = OpenConnection(dbInfo))
      {
        databaseCurrentVersion = GetVersion(con);
      }
      if (databaseCurrentVersion == 0)
      {
        _logger.Warn("The table 'Version' was not found in the selected database. Will now check if the database is used for something else...");
        try
        {
          using (SqlConnection conn = OpenConnection(dbInfo))
          {
            using (SqlCommand command = new SqlCommand("SELECT Count(*) FROM INFORMATION_SCHEMA.TABLES where TABLE_SCHEMA != 'sys'", conn))
            {
              var tablesCount = command.ExecuteScalar();
              // ExecuteScalar gives the count as an object, so its text is compared: "0" means no
              // tables outside sys.
              if (tablesCount.ToString() != "0")
              {
                return true;
              }
              else
              {
                // newDb defaults to false here, so there is no 10 second pause.
                PrepareDatabaseForCH(dbInfo);
                return false;
              }
            }
          }
        }
        catch(Exception ex)
        {
          _logger.Error("An error occured while trying to run the Deploy Database script. The tables have not been created. Exception: {0}", ex.ToString());
          throw;
        }
      }
      return false;
    }
    
    public void AdjustDatabaseSecurity(DatabaseConnectionItem dbInfo) {}

    
    /// <summary>
    /// Runs each missing step from the database's version up to CurrentMajorVersion on one open
    /// connection, inserting a Version row after each. Returns early without setting dbInfo.Version
    /// when the versions already match. A database newer than the target runs no steps but still
    /// gets dbInfo.Version set to the target.
    /// </summary>
    public void UpgradeDatabase(DatabaseConnectionItem dbInfo)
    {
      using(SqlConnection connection = OpenConnection(dbInfo))
      {
        int currentVersion;

        try
        {
          _logger.Debug("Checking database version.");
          currentVersion = GetVersion(connection);
          _logger.Debug("Database version: {0}.", currentVersion);

          if (currentVersion == CurrentMajorVersion)
          {
            _logger.Debug("Version is OK. No update required.");
            return;
          }
        }
        catch (Exception ex)
        {
          _logger.Debug("Failed to get version. Assuming not configured. Error: ", ex);
          // A failed read is treated as version 0, so every step from 0 upward runs.
          currentVersion = 0;
        }

        // Below 65 the last recorded step runs again: version 10 becomes 9, so the loop starts at
        // step 10. From 65 on it starts at version + 1, so 70 starts at 71. Version 0 becomes -1,
        // so step 0 is included.
        if (currentVersion < 65)
        {
          currentVersion--;
        }


        for (int upgradeStepNumber = currentVersion + 1; upgradeStepNumber <= CurrentMajorVersion; upgradeStepNumber++)
        {
          string upgradeScriptSource;
          UpgradeScriptType upgradeScriptType;

          try
          {
            _logger.Debug("Before GetScriptSource #{0}.", upgradeStepNumber);
            upgradeScriptSource = GetScriptSource(upgradeStepNumber, out upgradeScriptType);
            // Steps with neither a .sql nor a .class resource are skipped and get no Version row.
            if (string.IsNullOrEmpty(upgradeScriptSource))
            {
              continue;
            }
            
          }
          catch (Exception ex)
          {
            _logger.Debug("Script source version not found.", ex);
            throw;
          }

          _logger.Debug("Before create or update database.");
          // SQL steps share this open connection; C# steps receive only dbInfo.
          if (upgradeScriptType == UpgradeScriptType.Sql)
          {
            DoSqlUpgradeStep(upgradeScriptSource, connection, upgradeStepNumber);
          }
          else
          {
            DoCSharpUpgradeStep(upgradeScriptSource, dbInfo, upgradeStepNumber);
          }

          // Minor version is always 0. A step rerun below 65 adds a second row with the same
          // major, which GetVersion tolerates because it reads only the top row.
          string versionUpdateScript = "INSERT INTO Version (VersionMajor, VersionMinor) VALUES (@majorVersion, 0)";

          try
          {
            _logger.Debug("Before update versions table.");
            SqlCommand command2 = new SqlCommand(versionUpdateScript, connection);
            command2.Parameters.Add(new SqlParameter("@majorVersion", upgradeStepNumber));
            command2.ExecuteNonQuery();
          }
          catch (Exception ex)
          {
            _logger.Debug("Update version SQL script failed. Error: ", ex);
            _logger.Trace("Failed SQL script: {0}", versionUpdateScript);
            throw;
          }
        }
      }
      dbInfo.Version = CurrentMajorVersion;
    }

    /// <summary>
    /// Splits at every occurrence of the exact uppercase text GO, regardless of word or line
    /// boundaries, trims each piece and runs the non-empty ones in order. A failing batch is logged
    /// with its text and rethrown; batches already run stay applied and later ones do not run.
    /// </summary>
    private static void DoSqlUpgradeStep(string script, SqlConnection connection, int upgradeStepNumber)
    {
      List<string> sqls = script.Split(new string[] { "GO" }, StringSplitOptions.RemoveEmptyEntries).ToList();
      foreach (string commandText in sqls)
      {
        var sql = commandText.Trim().TrimStart(new char[] { '\r', '\n' }).TrimEnd(new char[] { '\r', '\n' });
        try
        {
          if (!string.IsNullOrEmpty(sql))
          {
            SqlCommand command = new SqlCommand(sql, connection);
            command.ExecuteNonQuery();
            _logger.Trace($"[{nameof(UpgradeDatabase)}]Executing Script:{upgradeStepNumber} Command: {sql}");

          }
        }
        catch (Exception ex)
        {
          _logger.Error($"[{nameof(UpgradeDatabase)}]Failed Executing Script:{upgradeStepNumber} Command:{sql}", ex);
          throw;
        }
      }

    }

    /// <summary>
    /// The resource text is resolved with Type.GetType, so it must be assembly-qualified unless the
    /// type is in this assembly or the core library. The type needs a public parameterless
    /// constructor and must implement IUpgradeStep. Any failure, including an unresolved name, is
    /// wrapped in an ApplicationException carrying the step number.
    /// </summary>
    private static void DoCSharpUpgradeStep(string upgradeStepTypeName, DatabaseConnectionItem connectionItem,  int upgradeStepNumber)
    {
      try
      {
        Type upgradeStepType = Type.GetType(upgradeStepTypeName);
        IUpgradeStep upgradeStep = (IUpgradeStep)Activator.CreateInstance(upgradeStepType);
        upgradeStep.Upgrade(new UpgradeParameters(connectionItem));
      }
      catch (Exception ex)
      {
        throw new ApplicationException($"Upgrade step {upgradeStepNumber} failed", ex);
      }
    }
    
    /// <summary>
    /// Compares against the highest embedded DBScript number, or 100 when there are none.
    /// </summary>
    public bool IsDatabaseLatestVersion(int dbVersion)
    {

      return dbVersion == CurrentMajorVersion;
    }

    /// <summary>
    /// Connects to the server's master database rather than the target one, using the SQL login
    /// credentials for Impersonate and Windows integrated security otherwise. The caller owns and
    /// must dispose the open connection.
    /// </summary>
    private SqlConnection OpenMasterConnection(DatabaseConnectionItem cdb)
    {
      string connectionString;
      SqlConnection connection;
      if (cdb.DatabaseAuthenticationType == DatabaseAuthenticationType.Impersonate)
      {
        SqlConnectionStringBuilder sqlCsb = new SqlConnectionStringBuilder();
        sqlCsb["Server"] = cdb.ServerName;
        sqlCsb["Database"] = "Master";
        sqlCsb["User ID"] = cdb.UserId;
        sqlCsb["Password"] = cdb.Password;
        // Encryption on means the connection must be encrypted (SqlClient 5's Mandatory), off that
        // it may be (Optional).
        sqlCsb.Encrypt = cdb.Encryption;
        connectionString = sqlCsb.ConnectionString;
      }
      else
      {
        SqlConnectionStringBuilder windowCsb = new SqlConnectionStringBuilder();
        windowCsb["Server"] = cdb.ServerName;
        windowCsb["Integrated security"] = "SSPI";
        windowCsb["database"] = "master";
        windowCsb.Encrypt = cdb.Encryption;
        connectionString = windowCsb.ConnectionString;
      }

      connection = new SqlConnection(connectionString);
      connection.OpenWithRetry();
      return connection;
    }

    /// <summary>
    /// Uses cdb.ConnectionString as is, so it targets whatever database that string names; the
    /// caller disposes the connection.
    /// </summary>
    private SqlConnection OpenConnection(DatabaseConnectionItem cdb)
    {
      SqlConnection connection = new SqlConnection(cdb.ConnectionString);
      connection.OpenWithRetry();
      return connection;
    }

    /// <summary>
    /// Runs the deployment file's batches one by one on a single connection, then the embedded
    /// default data script as one unsplit command. The command variable holds the text being run so
    /// the catch block can log which script failed.
    /// </summary>
    private void DeployDbTables(DatabaseConnectionItem dbInfo)
    {
      string command = string.Empty;
      try
      {
        using (SqlConnection connection = OpenConnection(dbInfo))
        {
          string dbCreationCommand = GetDbDeploymentScriptSource(dbInfo.DatabaseName);
          _logger.Debug("Attempting to debloy tables to database: " + dbInfo.DatabaseName);
          var commands = GetCommands(dbCreationCommand);
          int commandCount = commands.Count;
          for (int i = 0; i < commandCount; i++)
          {
            command = commands[i];
            using (SqlCommand c = CreateTextCommand(connection, command))
            {
              _logger.Debug($"Command {i + 1} of {commandCount} is beeing performed. Text is {command}");
              c.ExecuteNonQuery();
            }
          }

          _logger.Debug("Setting default data.");
          SqlCommand insertDefaultCommand = connection.CreateCommand();
          command = GetInsertdefaultDataScriptSource();
          insertDefaultCommand.CommandText = command;
          _logger.Debug($"Executing script {insertDefaultCommand.CommandText}");
          insertDefaultCommand.ExecuteNonQuery();
        }
      }
      catch (Exception ex)
      {
        _logger.Trace("Failed SQL script: {0}", command);
        _logger.Debug("Unable to deploy tables to database.", ex);
        throw;
      }
    }

    /// <summary>
    /// Runs on a master connection because the target database does not exist yet; the name comes
    /// from DisplayDatabaseName, not DatabaseName.
    /// </summary>
    private void CreateDefaultDatabase(DatabaseConnectionItem dbInfo)
    {
      string dbCreationCommand = GetDbCreationCommand(dbInfo.DisplayDatabaseName);
      try
      {
        _logger.Debug("Attempting to create database: " + dbInfo.DisplayDatabaseName);
        using (SqlConnection connection = OpenMasterConnection(dbInfo))
        {
          using (SqlCommand c = CreateTextCommand(connection, dbCreationCommand))
          {
            _logger.Debug($"Executing database creation command: {dbCreationCommand}");
            c.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        _logger.Trace("Failed SQL script: {0}", dbCreationCommand);
        _logger.Debug("Unable to create database.", ex);
        throw;
      }
    }

    /// <summary>
    /// Splits wherever GO in any case is followed by whitespace, and drops empty or whitespace-only
    /// pieces; kept pieces are not trimmed. Example: "CREATE TABLE A(x int)\nGO\nCREATE TABLE B(y
    /// int)" yields "CREATE TABLE A(x int)\n" and "CREATE TABLE B(y int)". A GO at the very end
    /// with nothing after it does not match and stays in the last piece.
    /// </summary>
    public static List<string> GetCommands(string dataSql)
    {
      var commands = Regex.Split(dataSql, SCRIPT_SPLIT_TEMLATE, RegexOptions.IgnoreCase);
      return commands.Where(command => !string.IsNullOrWhiteSpace(command.Trim())).ToList();
    }

    public static SqlCommand CreateTextCommand(SqlConnection connection, string commandText)
    {
      return CreateCommand(connection, commandText, CommandType.Text);
    }

    /// <summary>
    /// The command is bound to the given connection and not disposed here; callers own it.
    /// </summary>
    public static SqlCommand CreateCommand(SqlConnection connection, string commandText, CommandType type)
    {
      SqlCommand c = connection.CreateCommand();
      c.CommandText = commandText;
      c.CommandType = type;
      return c;
    }

    /// <summary>
    /// Only SQL-type connections register themselves in their own DatabaseConnections table. The
    /// password column gets dbInfo.Password encrypted, as the connection service reads it back.
    /// </summary>
    private void AddConfigConnectionInNewConfigDatabase(DatabaseConnectionItem dbInfo)
    {

      if (dbInfo.Type == DatabaseConnectionType.Sql)
      {
        using (SqlConnection connection = OpenConnection(dbInfo))
        {
          var encryptor = new DatabaseConnectionPasswordEncryptor();

          string originalConnectionString = dbInfo.ConnectionString;
          string encryptString = encryptor.EncryptDatabaseConnectionString(originalConnectionString);

          // Each call inserts a new row and nothing here checks for an existing one, so every
          // PrepareDatabaseForCH run on a SQL connection adds another.
          var queryString = "INSERT INTO DatabaseConnections (Type, AdvancedConnectionString, DBConnMode, DBAuthenticationType, UserId, Password, ServerName, DatabaseName) VALUES(@Type, @AdvancedConnectionString, @DBConnMode, @DBAuthenticationType, @UserId, @Password, @ServerName, @DatabaseName)";
          var command = new SqlCommand(queryString, connection);
          // Enum values are stored by name, so DatabaseConnectionType.Sql is written as "Sql".
          command.Parameters.AddWithValue("@Type", dbInfo.Type.ToString());
          command.Parameters.AddWithValue("@AdvancedConnectionString", (object)dbInfo.AdvancedConnectionString ?? DBNull.Value);
          command.Parameters.AddWithValue("@DBConnMode", dbInfo.DatabaseConnectionMode.ToString());
          command.Parameters.AddWithValue("@DBAuthenticationType", dbInfo.DatabaseAuthenticationType.ToString());
          command.Parameters.AddWithValue("@UserId", (object)dbInfo.UserId ?? DBNull.Value);
          // A null result becomes DBNull; ServerName and DatabaseName get no such mapping.
          command.Parameters.AddWithValue("@Password", (object)PasswordEncryption.Encrypt(dbInfo.Password) ?? DBNull.Value);
          command.Parameters.AddWithValue("@ServerName", dbInfo.ServerName);
          command.Parameters.AddWithValue("@DatabaseName", dbInfo.DatabaseName);
          command.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// Checks INFORMATION_SCHEMA for a table named Version, in any schema, before querying it, so a
    /// missing table yields 0 rather than an error. The first row of the descending sort holds the
    /// highest VersionMajor, and an empty table also yields 0. Both casts require int columns, and
    /// other errors reach the caller.
    /// </summary>
    private int GetVersion(SqlConnection conn)
    {
      SqlCommand tableExist = new SqlCommand(@"IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'Version') SELECT 1 AS res ELSE SELECT 0 AS res;", conn);
      SqlCommand versionCommand = new SqlCommand("select * from Version order by versionmajor desc", conn);
      int version = 0;
      int tableExistVal = 0;
      // Each reader is disposed before the next command runs, since a connection holds only one
      // open reader by default.
      using (SqlDataReader reader = tableExist.ExecuteReader())
      {
        if (reader.Read())
        {
          tableExistVal = (int)reader["res"];
        }
      }
      if (tableExistVal == 1)
      {
        using (SqlDataReader reader = versionCommand.ExecuteReader())
        {
          if (reader.Read())
          {
            version = (int)reader["versionmajor"];
          }
        }
      }
      else
      {
        version = 0;
      }
      return version;
    }

    /// <summary>
    /// Reads the embedded default data script as UTF-8 text; a missing resource gives an empty
    /// string.
    /// </summary>
    private string GetInsertdefaultDataScriptSource()
    {
      string retval = "";
      try
      {
        Assembly a = Assembly.GetExecutingAssembly();
        using (Stream resStreamSql = a.GetManifestResourceStream("DorbeRex.Search.Common.setdefaultdata.sql"))
        {
          if (resStreamSql == null) return retval;
          byte[] content = new byte[Convert.ToInt32(resStreamSql.Length)];
          resStreamSql.Read(content, 0, Convert.ToInt32(resStreamSql.Length));
          retval += System.Text.Encoding.UTF8.GetString(content);
        }

      }
      catch (Exception ex)
      {
        if (ex.InnerException is FileNotFoundException) return retval;
        else throw;
      }
      return retval;
    }

    /// <summary>
    /// Looks for DBScript{n}.sql and, failing that, DBScript{n}.class, which switches
    /// upgradeScriptType to CSharp. Step 12 looks for "DorbeRex.Search.Common.DBScript12.sql"
    /// first. With neither present the result is empty, which UpgradeDatabase skips.
    /// </summary>
    private string GetScriptSource(int versionFrom, out UpgradeScriptType upgradeScriptType)
    {
      string retval = "";
      upgradeScriptType = UpgradeScriptType.Sql;
      try
      {
        Assembly a = Assembly.GetExecutingAssembly();
        Stream resStrem = a.GetManifestResourceStream($"DorbeRex.Search.Common.DBScript{versionFrom}.sql");

        if (resStrem == null)
        {
          upgradeScriptType = UpgradeScriptType.CSharp;
          resStrem = a.GetManifestResourceStream($"DorbeRex.Search.Common.DBScript{versionFrom}.class");
        }

        using (resStrem)
        {
          if (resStrem == null) return retval;
          byte[] content = new byte[Convert.ToInt32(resStrem.Length)];
          resStrem.Read(content, 0, Convert.ToInt32(resStrem.Length));
          // A leading UTF-8 byte order mark is removed so it does not become the first character
          // of the SQL or the type name.
          if (HasUtf8ByteOrderMark(content))
          {
            content = content.Skip(3).ToArray();
          }

          retval += System.Text.Encoding.UTF8.GetString(content);
        }
      }
      catch (Exception ex)
      {
        if (ex.InnerException is FileNotFoundException) return retval; else throw;
      }
      return retval;
    }

    /// <summary>
    /// True when the first three bytes are EF BB BF; arrays shorter than three bytes return false.
    /// </summary>
    private bool HasUtf8ByteOrderMark(byte[] data)
    {
      byte[] bom = {0xEF, 0xBB, 0xBF};
      return data.Length >= 3 && data[0] == bom[0] && data[1] == bom[1] && data[2] == bom[2];
    }


    /// <summary>
    /// Wraps the name in brackets and doubles any closing bracket, so a]b becomes [a]]b]; a null
    /// name gives empty brackets. The collation is fixed to SQL_Latin1_General_CP1_CI_AS.
    /// </summary>
    private string GetDbCreationCommand(string databaseName)
    {
      return "CREATE DATABASE [" + databaseName?.Replace("]", "]]") + "] COLLATE SQL_Latin1_General_CP1_CI_AS";
    }

    /// <summary>
    /// Reads ConnectivityHub_Database_Deploy.sql from this assembly's directory, found from its
    /// CodeBase URI. Unescaping turns sequences such as %20 back into spaces before the path is
    /// used.
    /// </summary>
    private string GetDbDeploymentScriptSource(string databaseName)
    {
      string retval = "";
      try
      {
        string uri = Assembly.GetExecutingAssembly().CodeBase;
        // Returns the assembly file:// string
        UriBuilder uriBuilder = new UriBuilder(uri);        
        // Returns the assembly local path 
        string localPath = Uri.UnescapeDataString(uriBuilder.Path);
        string directoryPath = Path.GetDirectoryName(localPath);

        using (StreamReader resStream = new StreamReader(Path.Combine(directoryPath, "ConnectivityHub_Database_Deploy.sql"), System.Text.Encoding.UTF8))
        {
          if (resStream != null)
            return resStream.ReadToEnd();
        }
      }
      catch (Exception ex)
      {
        if (ex.InnerException is FileNotFoundException) return retval;
        else throw;
      }
      return retval;
    }

    /// <summary>
    /// Computed on first read and cached; since 0 marks "not computed", a computed 0 would be
    /// recomputed on every read.
    /// </summary>
    private int CurrentMajorVersion => _currentMajorVersion == 0 ?_currentMajorVersion = GetCurrentVersion() : _currentMajorVersion;

    /// <summary>
    /// Returns the highest number among DBScript resources, counting .sql and .class alike, so
    /// DBScript3.sql and DBScript7.class give 7; with none it returns 100.
    /// </summary>
    private int GetCurrentVersion()
    {
      var _currentVersion = 0;
      Assembly a = Assembly.GetExecutingAssembly();
      var resources = a.GetManifestResourceNames().Where(x => x.StartsWith("DorbeRex.Search.Common.DBScript"));
      if (!resources.Any()) return 100; // If we don't have any resources, we assume version 100
      foreach (string resource in resources)
      {
        // The number between the prefix and the extension must parse as an integer, or
        // Convert.ToInt32 throws. Example: "DorbeRex.Search.Common.DBScript12.sql" gives 12.
        string resourceNumber = resource.Replace("DorbeRex.Search.Common.DBScript", "").Replace(".sql", "").Replace(".class","");
        int tempVersion = Convert.ToInt32(resourceNumber);

        if (tempVersion > _currentVersion)
        {
          _currentVersion = tempVersion;
        }
      }
      return _currentVersion;
    }
  }
}
