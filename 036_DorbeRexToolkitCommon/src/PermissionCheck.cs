/*
 * Works out which file system rights a domain user effectively holds on a file or folder, and
 * tests rights masks. GetRights checks its inputs and calls GetEffectiveRights. That method asks
 * GetAccessRulesArray for the rules on the path whose SID is the user's own or one of the user's
 * groups. Those SIDs come from GetSecurityIdentifierArray, which looks the user up in the domain.
 * The extension methods test the combined value for particular bits, and progress is written to
 * the console along the way.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;

namespace DorbeRex.Toolkit.Common
{
    public static class PermissionCheck
    {
        /// <summary>
        /// True only when every bit of mask is set in fsr. A multi-bit mask such as Write fails if
        /// any one bit is missing, and a zero mask always passes.
        /// </summary>
        public static bool Has(this FileSystemRights fsr, FileSystemRights mask)
        {
            return (fsr & mask) == mask;
        }

        public static bool CanAppendData(this FileSystemRights fsr)
        {
            return fsr.Has(FileSystemRights.AppendData);
        }

        /// <summary>
        /// Tests the same WriteData bit as CanWriteData.
        /// </summary>
        public static bool CanCreateFile(this FileSystemRights fsr)
        {
            return fsr.Has(FileSystemRights.WriteData);
        }

        public static bool CanWrite(this FileSystemRights fsr)
        {
            // Write combines WriteData, AppendData, WriteAttributes and WriteExtendedAttributes,
            // so all four must be present.
            return fsr.Has(FileSystemRights.Write);
        }

        public static bool CanWriteData(this FileSystemRights fsr)
        {
            return fsr.Has(FileSystemRights.WriteData);
        }

        /// <summary>
        /// Two-column table: column 0 holds a FileSystemRights value and column 1 its text
        /// description.
        /// </summary>
        static readonly object[,] fsrs = {{FileSystemRights.AppendData, "right to append data to the end of a file"},
                                {FileSystemRights.ChangePermissions, "right to change the security and audit rules associated with a file or folder"},
                                {FileSystemRights.AppendData, "right to create a folder"},
                                {FileSystemRights.WriteData, "right to create a file"}, 
                                {FileSystemRights.Delete, "right to delete a folder or file"},
                                {FileSystemRights.DeleteSubdirectoriesAndFiles, "right to delete a folder and any files contained within that folder"}, 
                                {FileSystemRights.ExecuteFile, "right to run an application file"}, 
                                {FileSystemRights.FullControl, "right to exert full control over a folder or file, and to modify access control and audit rules"}, 
                                {FileSystemRights.ReadData, "right to read the contents of a directory"}, 
                                {FileSystemRights.Modify, "right to read, write, list folder contents, delete folders and files, and run application files"}, 
                                {FileSystemRights.Read, "right to open and copy folders or files as read-only"}, 
                                {FileSystemRights.ReadAndExecute, "right to open and copy folders or files as read-only, and to run application files"}, 
                                {FileSystemRights.ReadAttributes, "right to open and copy file system attributes from a folder or file"}, 
                                {FileSystemRights.ReadData, "right to open and copy a file or folder"}, 
                                {FileSystemRights.ReadExtendedAttributes, "right to open and copy extended file system attributes from a folder or file"}, 
                                {FileSystemRights.ReadPermissions, "right to open and copy access and audit rules from a folder or file"}, 
                                {FileSystemRights.Synchronize, "whether the application can wait for a file handle to synchronize with the completion of an I/O operation"}, 
                                {FileSystemRights.TakeOwnership, "right to change the owner of a folder or file. Note that owners of a resource have full access to that resource"}, 
                                {FileSystemRights.ExecuteFile, "right to list the contents of a folder and to run applications contained within that folder"}, 
                                {FileSystemRights.Write, "right to create folders and files, and to add or remove data from files"}, 
                                {FileSystemRights.WriteAttributes, "right to open and write file system attributes to a folder or file"}, 
                                {FileSystemRights.WriteData, "right to open and write to a file or folder"}, 
                                {FileSystemRights.WriteExtendedAttributes, "right to open and write extended file system attributes to a folder or file"}};

        /// <summary>
        /// Check if a user has certain access to a file or directory.
        /// </summary>
        /// <param name="userName">User name.</param>
        /// <param name="path">Path to file or directory.</param>
        /// <returns>Access rights.</returns>
        public static FileSystemRights GetRights(string userName, string path)
        {
            System.Console.WriteLine("Trying to get rights for the path.");
            // A null or empty name throws here, before any domain lookup.
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName");
            }
            // The path must name an existing folder or file, otherwise an ArgumentException
            // carrying the path is thrown.
            if (!Directory.Exists(path) && !File.Exists(path))
            {
                throw new ArgumentException(String.Format("path:  {0}", path));
            }

            return GetEffectiveRights(userName, path);
        }

        public static FileSystemRights GetEffectiveRights(string userName, string path)
        {
            FileSystemAccessRule[] accesses = GetAccessRulesArray(userName, path);
            // Rights from every matching rule are OR-ed together per kind, so rule order does not
            // matter and a deny anywhere wins.
            FileSystemRights denyRights = 0;
            FileSystemRights allowRights = 0;
            for (int i = 0, iMax = accesses.Length; i < iMax; i++)
            {
                FileSystemAccessRule _access = accesses[i];
                // InheritOnly rules apply only to child objects, not to the path itself, so they
                // add nothing here.
                if ((_access.PropagationFlags & PropagationFlags.InheritOnly) != 0)
                {
                    continue;
                }
                if (_access.AccessControlType == AccessControlType.Deny)
                {
                    denyRights |= _access.FileSystemRights;
                }
                else
                {
                    allowRights |= _access.FileSystemRights;
                }

            }

            // Clears every denied bit from the allowed bits. Example: allow Read|Write with deny
            // Write gives (Read|Write)^Write = Read. A right that is only denied drops out as
            // well.
            return (allowRights | denyRights) ^ denyRights;
        }

        public static FileSystemAccessRule[] GetAccessRulesArray(string userName, string path)
        {
            System.Console.WriteLine(String.Format("Trying to get access rules array for user '{0}' and path '{1}'.", userName, path));

            FileInfo fileInfo = new FileInfo(path);
            FileSecurity fsc = fileInfo.GetAccessControl();
            // Both explicit and inherited rules are returned, with identities as SIDs, so they can
            // be matched against the SID strings below.
            AuthorizationRuleCollection acl = fsc.GetAccessRules(true, true, typeof(SecurityIdentifier));

            foreach (AuthorizationRule _rule in acl)
            {
                // Translate can throw for a SID that no longer resolves to an account, so a failed
                // translation is logged and does not stop the call.
                try
                {
                    // Each rule's SID and account name are printed for tracing only, and the
                    // output does not affect the result.
                    System.Console.WriteLine(String.Format("FileSystem Rule name: '{0}'-'{1}' ", _rule.IdentityReference.Value, _rule.IdentityReference.Translate(typeof(NTAccount)).Value));
                }
                catch (Exception _x)
                {
                    System.Console.WriteLine("proplem with logging: {0}", _x);
                }
            }
            //如果有群组权限，还要检查该用户所属的群组是否有权限列表中
            string[] sids = GetSecurityIdentifierArray(userName);
            // Keeps only rules whose SID string exactly equals the user's own SID or one of the
            // group SIDs.
            FileSystemAccessRule[] theAccessRules = acl.Cast<FileSystemAccessRule>().Where(rule => sids.Contains(rule.IdentityReference.Value)).ToArray();
            return theAccessRules;
        }

        /// <summary>
        /// Get identity reference for a given user
        /// </summary>
        /// <param name="userName"></param>
        /// <returns>return identity reference for given user</returns>
        public static string[] GetSecurityIdentifierArray(string userName)
        {
            UserPrincipal user;
            // ContextType.Domain binds to the current domain.
            PrincipalContext domain = new PrincipalContext(ContextType.Domain);

            // search for user
            user = new UserPrincipal(domain);
            // The UserPrincipal serves as a query-by-example filter. Only SamAccountName is set,
            // so the search matches on the logon name.
            user.SamAccountName = userName;

            PrincipalSearcher pS = new PrincipalSearcher();

            pS.QueryFilter = user;

            // FindOne returns the first match or null. A missing user becomes an
            // ApplicationException naming the user.
            user = pS.FindOne() as UserPrincipal;

            if (user == null)
            {
                throw new ApplicationException(string.Format("Invalid User Name:  {0}", userName));
            }

            // A WindowsIdentity built from the user principal name gives the user's token, whose
            // Groups supply the group SIDs.
            WindowsIdentity _id = new WindowsIdentity(user.UserPrincipalName);

            // Slot 0 holds the user's own SID and slots 1..n hold the group SIDs. With 3 groups
            // the array has 4 entries.
            string[] sids = new string[_id.Groups.Count + 1];
            sids[0] = _id.User.Value;

            for (int i = 0, iMax = _id.Groups.Count; i < iMax; i++)
            {
                sids[i + 1] = _id.Groups[i].Value;
                try
                {
                    // Group names are printed for tracing. A group that fails to translate is only
                    // logged, and since its SID is already stored, it still counts.
                    System.Console.WriteLine("User:" + userName + "User Group:" + _id.Groups[i].Translate(typeof(NTAccount)).Value);
                }
                catch (Exception _x)
                {

                    System.Console.WriteLine("proplem with logging: {0}", _x);
                }
               
            }
            return sids;
        }
    }
}
