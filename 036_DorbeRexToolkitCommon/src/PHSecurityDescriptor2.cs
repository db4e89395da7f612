/*
 * Builds a Windows file security descriptor from an owner identity, an optional existing binary
 * descriptor and a list of allow and deny entries, then keeps its binary and SDDL forms.
 * LoadSecurity does all the work in one pass. It must run before GetBuffer or SddlForm return
 * anything but null. Each call starts from a fresh FileSecurity and replaces the earlier result.
 */
using System;
using System.Collections;
using System.Security;
using System.Security.Principal;



using System.Security.AccessControl;

using DorbeRex.Search.Logging;


namespace DorbeRex.Toolkit.Common{
    public class PHSecurityDescriptor2{
        byte[] secbuffer = null;

        /// <summary>
        /// Returns the stored array itself, so changes a caller makes to it alter the held
        /// descriptor.
        /// </summary>
        public byte[] GetBuffer() => secbuffer;
        public string SddlForm { get; private set; }

        static readonly ILogger logger = LogManager.GetLogger(typeof(PHSecurityDescriptor2));

        #region New loader

        public void LoadSecurity(SystemIdentityInfo securityOwner,
            SystemIdentityInfoCollection acl,
            byte[] binaryACL) {
            logger.Trace("LoadSecurity: Enter the method");

            // A null owner is rejected before any state changes, so an earlier result stays
            // intact.
            if (securityOwner == null) {
                throw new ArgumentNullException("securityOwner", "securityOwner cannot be null");
            }

            string dbgStr = "";

            logger.Trace("Creating Security Desriptor for " + securityOwner.ActiveDirectoryId);

            FileSecurity fsec = new FileSecurity();

            // This section is for loading preexisting security.
            if (binaryACL != null && binaryACL.Length != 0) {
                // The existing descriptor is loaded first, so the owner and list entries below are
                // added on top of it.
                fsec.SetSecurityDescriptorBinaryForm(binaryACL);
            }

            // A malformed owner SID is only logged, and the descriptor is then built without the
            // owner's full-control rule.
            try {
                SecurityIdentifier ownerSid = new SecurityIdentifier(securityOwner.SID);
                fsec.SetOwner(ownerSid);
                fsec.AddAccessRule(new FileSystemAccessRule(ownerSid,
                    FileSystemRights.FullControl, AccessControlType.Allow));
            } catch (System.Exception e) {
                logger.Error("LoadSecurity: exception", e);
            }

            if (acl != null) {
                System.Diagnostics.Stopwatch stopWatch1 = new System.Diagnostics.Stopwatch();
                stopWatch1.Start();

                // Hashtable need to keep track of SIDs we have already added, if user has more
                // then one ResolutionGUID. We assume that ACl is correctly ordered

                Hashtable allowSids = new Hashtable();
                Hashtable denySids = new Hashtable();

                for (int i = 0; i < acl.Count; i++) {
                    try {
                        // Entries whose SID is null, empty or only whitespace are skipped without
                        // logging.
                        if ((acl[i].SID ?? "").Trim() == "") continue; // no .Net SID

                        if (acl[i].IsGroup) {
                            logger.Trace("Adding group to DACL: " + acl[i].ActiveDirectoryId
                                + ":Access:" + acl[i].IsAllowed);
                            dbgStr = "Creating a sid for group: " + acl[i].ActiveDirectoryId + ":" + acl[i].SID;
                        } else {
                            logger.Trace("Adding user to DACL: " + acl[i].ActiveDirectoryId
                                + ":Access:" + acl[i].IsAllowed);
                            dbgStr = "Creating a sid for user: " + acl[i].ActiveDirectoryId + ":" + acl[i].SID;
                        }

                        SecurityIdentifier sid = new SecurityIdentifier(acl[i].SID);
                        // Each SID gets at most one allow rule and one deny rule. An allowed entry
                        // grants only Read, while a denied one blocks FullControl. Example:
                        // entries allow S1, allow S1, deny S1 add one Read allow and one
                        // FullControl deny for S1.
                        if (acl[i].IsAllowed && !allowSids.ContainsKey(acl[i].SID)) {
                            allowSids[acl[i].SID] = true;
                            fsec.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Read,
                                AccessControlType.Allow));
                        } else if (!acl[i].IsAllowed && !denySids.ContainsKey(acl[i].SID)) {
                            denySids[acl[i].SID] = true;
                            fsec.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                                AccessControlType.Deny));
                        }
                    }
                    catch (System.Exception e) {
                        // An ACL that has grown too long, or a deny entry that cannot be added, is
                        // rethrown to the caller; any other failure skips only that entry.
                        if (CommonFunctions.IsACLExceededLengthException(e)
                            || (acl[i] != null && !acl[i].IsAllowed)) {
                            throw;
                        }

                        logger.Error("LoadSecurity: exception", e);
                    }
                }

                stopWatch1.Stop();

                logger.Debug("LoadSecurity: Build SP ACL in {0} ms", stopWatch1.ElapsedMilliseconds);
            }

            // Both forms are taken only after every rule is in place, so they describe the
            // finished descriptor.
            secbuffer = fsec.GetSecurityDescriptorBinaryForm();

            SddlForm = fsec.GetSecurityDescriptorSddlForm(AccessControlSections.All);

            logger.Trace("LoadSecurity: Leave the method");
        }

        #endregion
    }
}
