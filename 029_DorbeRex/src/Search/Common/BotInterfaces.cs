/*
 * Declares the contracts that crawl plugins and user scripts work against: a combinable
 * crawl-reason flag set, and host services for web requests, persistence, temporary files and HTML
 * cleanup. It also declares read access to the current item's dataset, files and security info; a
 * name-resolution interface with system identity, key/value access and counters; and the entry
 * points a compiled script exposes. The rest cover security checks, ACL editing and metadata
 * definition. AdvancedFormatProcessor compiles scripts into IScript and calls only ProcessField
 * and ProcessFilter, passing a ScriptHost. The other entry points take other host types and, in
 * some cases, a target directory reader.
 */
using System;
using System.Data;

using RallaRen.Search.Security.Interfaces;

namespace DorbeRex.Search.Common {
    /// <summary>
    /// The values are powers of two so reasons combine: Crawl | SubFolders is 9, and (reason &amp;
    /// CrawlReason.SubFolders) != 0 tests one of them. Because None is zero, HasFlag(None) is true
    /// for every value.
    /// </summary>
    [Flags]
    public enum CrawlReason {
        None = 0,
        Crawl = 1,
        GetChanges = 2,
        ExpandedGroups = 4,
        SubFolders = 8,
        SubIds = 16
    }

    /// <summary>
    /// Each request method comes in two forms, one authenticating with a cookie and one with a
    /// username and password, and each returns either text or raw bytes.
    /// </summary>
    public interface IBaseHost {
        bool WriteTrace(string msg);
        string MyToString(object obj);
        string URLEncode(string val);
        string URLDecode(string val);
        string RunStringRequest(string url, string cookie);
        byte[] RunByteRequest(string url, string cookie);
        string RunStringRequest(string url, string username, string password);
        byte[] RunByteRequest(string url, string username, string password);
        string GetTempFilePath(string extension);
        string ResolveMimeType(string mime);
        /// <summary>
        /// Persisted values and persisted content values are separate key/value stores, each with
        /// its own setter and getter; both setters return a string.
        /// </summary>
        string PersistValue(string key, string value);
        string GetPersistValue(string key);
        string PersistContentValue(string key, string value);
        string GetPersistContentValue(string key);
        object GetLockableObject();
        string CleanupHtmlTags(byte[] data);
        byte[] GetFileContent();
    }

    /// <summary>
    /// Values are read in two shapes: by column name for the current item, or by table index plus a
    /// key column and key value that pick the row and a column to read.
    /// </summary>
    public interface IHost {
        DataSet GetDataSet();
        DataSet GetSubDataSet(string title);

        string GetStringValue(int tableIndx, string keycolname, string keycolval, string valcol);
        object GetValue(int tableIndx, string keycolname, string keycolval, string valcol);
        string GetStringValue(string colname);
        object GetValue(string colname);

        object GetValueFromDataset(DataSet dataset, string colname);

        /// <summary>
        /// The plural methods return every value of a column as an array, in string or object form.
        /// </summary>
        string[] GetStringValues(string colname);
        object[] GetValues(string colname);
        object[] GetDSValues(int tableIndx, string colname);
        string[] GetDSStringValues(int tableIndx, string colname);
        bool IsMulti(string colname);

        string GetID();
        string GetSubID();

        bool AddFile(string fullpath, string name);
        bool AddBlob(byte[] data, string name);
        bool SetFileExtension(string ext);
        string GetFileExtension();
        string GetExtensionFromPath(string fpath, string defaultext);

        string GetFolderID();
        string GetFolderSubID();

        /// <summary>
        /// Grant and deny security info come back as arrays of collections, one array per
        /// direction.
        /// </summary>
        SecurityLevelIdentityInfoCollection[] GetGrantedSecurityInfo();
        SecurityLevelIdentityInfoCollection[] GetDeniedSecurityInfo();

        string CleanupHtmlTags(string columnName);
    }

    public interface INameResolution {
        string GetSystemId();
        string GetSystemName();
        string GetTargetDirectoryId();

        string GetValue(string key);        
        string[] GetValueKeys();        
       
        bool IsLast();
        int TotalCount();

        bool GetSystemActive();
        void SetSystemActive(bool active);
        bool SetExpandedGroup(bool active);

        string SetSystemName(string name);
        string RemapBySystemName(string name );
        string RollupBySystemName(string name);
        
        int GetCount();
    }

    /// <summary>
    /// Each entry point takes its own host type; the user, group, ACL and security entry points
    /// also receive a target directory reader, and the user and group ones return directory
    /// objects.
    /// </summary>
    public interface IScript {
        object ProcessField(ScriptHost Host);
        bool ProcessFilter(ScriptHost Host);
        bool ProcessMeta(ScriptSetMetaHost Host);
        IUser ProcessUser(ScriptNameResolutionHost Host, ITargetDirectoryReader TargetDirectory);
        IGroup ProcessGroup(ScriptNameResolutionHost Host, ITargetDirectoryReader TargetDirectory);
        void ProcessACL(ScriptACLHost Host, ITargetDirectoryReader TargetDirectory);
        bool ProcessSecurity(ScriptSecurityHost Host, ITargetDirectoryReader TargetDirectory);
    }

    /// <summary>
    /// Exposes the security SQL, the current and resolved user identities, and the security items
    /// as a jagged string array, alongside per-item access granting.
    /// </summary>
    public interface ISecurity {
        string GetSecuritySQL();
        string GetCurrentUser();
        string GetResolvedUserID();
        string[] GetResolvedUserIDs();
        string[][] GetSecurityItems();

        bool GrantItemAccess(string id, string subid);
        bool SetSecurityException(string msg);
    }

    /// <summary>
    /// Every Add and Remove overload carries a grant flag, with and without a level. The read-back
    /// getters come in matching grant and deny pairs for groups and users.
    /// </summary>
    public interface ISetACL {
        bool AddIdentity(string internalIdentifier, bool grant);
        bool AddIdentity(string internalIdentifier, int level, bool grant);
        bool AddGroup(string internalIdentifier, bool grant);
        bool AddTargetGroup(IGroup group, bool grant);
        bool AddUser(string internalIdentifier, bool grant);
        bool AddTargetUser(IUser user, bool grant);
        bool AddGroup(string internalIdentifier, int level, bool grant);
        bool AddTargetGroup(IGroup group, int level, bool grant);
        bool AddUser(string internalIdentifier, int level, bool grant);
        bool AddTargetUser(IUser user, int level, bool grant);

        bool RemoveGroup(string internalIdentifier, int level, bool grant);
        bool RemoveUser(string internalIdentifier, int level, bool grant);
        bool RemoveGroup(string internalIdentifier, bool grant);
        bool RemoveUser(string internalIdentifier, bool grant);

        bool GroupExists(string internalIdentifier);
        bool UserExists(string internalIdentifier);

        /// <summary>
        /// These readers repeat the item access members of IHost, so ACL code can read the item it
        /// edits.
        /// </summary>
        DataSet GetDataSet();
        DataSet GetSubDataSet(string title);
        string GetStringValue(string colname);
        object GetValue(string colname);
        string GetID();
        string GetSubID();

        string GetFolderID();
        string GetFolderSubID();
        string[] GetGrantGroupIDs();
        string[] GetDenyGroupIDs();
        string[] GetGrantUserIDs();
        string[] GetDenyUserIDs();
        bool CheckIsPublic();
        bool SetIsPublic(bool iPublic);
        /// <summary>
        /// The security descriptor is read and replaced as raw bytes, and SetSecDesc returns a byte
        /// array.
        /// </summary>
        byte[] GetSecDesc();
        byte[] SetSecDesc(byte[] sd);
        bool ClearAll();

        /// <summary>
        /// Gets the security level on a given group.
        /// </summary>
        /// <param name="grpID">The group to alter</param>
        /// <returns>The level number</returns>
        int GetLevel(string grpID);

        /// <summary>
        /// Check if the group has a level
        /// </summary>
        /// <param name="grpID">The group to alter</param>
        /// <returns>True if the level is found, false otherwise</returns>
        bool HasLevel(string grpID);

        /// <summary>
        /// Sets the security level on a given group.
        /// </summary>
        /// <param name="grpID">The group to alter</param>
        /// <param name="lvl">The level number to set</param>
        /// <returns>The group with the level</returns>
        string SetLevel(string grpID, int lvl);

        /// <summary>
        /// Removes the Level on the group
        /// </summary>
        /// <param name="grpID">The group to alter</param>
        /// <returns>The group without the level</returns>
        string StripLevel(string grpID);
    }

    /// <summary>
    /// The five Add methods share one parameter list and differ only in the metadata type named in
    /// the method.
    /// </summary>
    public interface ISetMeta {
        DataSet GetDataSet();
        bool AddStringMetadata(string name, string desc, bool scriptEnabled, string columns, string metascript);
        bool AddBooleanMetadata(string name, string desc, bool scriptEnabled, string columns, string metascript);
        bool AddNumberMetadata(string name, string desc, bool scriptEnabled, string columns, string metascript);
        bool AddIntegerMetadata(string name, string desc, bool scriptEnabled, string columns, string metascript);
        bool AddDateMetadata(string name, string desc, bool scriptEnabled, string columns, string metascript);
    }    
}
