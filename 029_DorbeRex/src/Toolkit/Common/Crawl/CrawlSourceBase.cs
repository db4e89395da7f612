/*
 * Base for crawl sources. It supplies default capability flags that all report false and a
 * prerequisite check that passes by default, and leaves user, group and membership paging and the
 * identity scripts to subclasses. It lazily resolves the target directory reader and the
 * destination item through DalFactory and Content, so both must be set before those members are
 * read.
 */
using System;
using System.Security.Principal;
using System.Threading;
using RallaRen.Search.Security.Interfaces;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;
using System.IO;

namespace DorbeRex.Toolkit.Common.Crawl {
    public abstract class CrawlSourceBase: ICrawlSource {
        #region Constructor

        /// <summary>
        /// FileVersion starts empty rather than null; the crawl source factory overwrites it with
        /// the loaded assembly's product version.
        /// </summary>
        protected CrawlSourceBase() {
            FileVersion = "";
        }

        #endregion

        #region ICrawlSource implementation

        #region Public Properties

        public string FileVersion { get; internal set; }

        #endregion

        #region Члены ICrawlSource

        public ContentItem Content { get; set; }

        public virtual bool IsUserLoadEnabled {
            get { return false; }
        }

        public virtual bool IsGroupLoadEnabled {
            get { return false; }
        }

        public virtual bool IsUserGroupLoadEnabled {
            get { return false; }
        }

        public virtual bool IsGroupGroupsLoadEnabled {
            get { return false; }
        }


        /// <summary>
        /// The default accepts every job type and connection with an empty reason; subclasses
        /// override it to refuse and give a reason.
        /// </summary>
        public virtual bool ValidateTaskPrerequisites(Type jobType, ConnectionItem connection, out string reason) {
            reason = string.Empty;
            return true;
        }

        public IDalServiceFactory DalFactory { get; set; }

        private ITargetDirectoryReader _targetDirectory;
        /// <summary>
        /// Created on first read from the connection named by Content.ConnectionId, then cached. A
        /// null DalFactory throws, and the setter lets a reader be injected instead.
        /// </summary>
        public ITargetDirectoryReader TargetDirectory {
            get {
                if(_targetDirectory == null) {
                    if (DalFactory == null) {
                        throw new NullReferenceException("DalFactory parameter is null");
                    }
                    var connection = DalFactory.GetConnectionService().Get(Content.ConnectionId);
                    _targetDirectory = RallaRen.Search.Security.TargetDirectoryFactory.Create(DalFactory,
                        connection);
                }
                return _targetDirectory;
            }
            set { _targetDirectory = value; }
        }

         
        public virtual void PostSecuritySync() {
        }

        #endregion
        #endregion
        #region CrawlSourceBase resources
        #region CrawlSourceBase implementations
        // For UserProfiles
        public abstract SystemIdentityInfoPageReturn GetUsers(SyncToken syncToken, CancellationToken cancellationToken);
        // For Groups
        public abstract SystemIdentityInfoPageReturn GetGroups(SyncToken syncToken, CancellationToken cancellationToken);
        // For Memberships
        public abstract string[] GetGroupsGroups(string groupId, CancellationToken cancellationToken);
        // For user Memberships
        public abstract string[] GetGroupsUsers(string groupId, CancellationToken cancellationToken);

        private object _destinationItemSync = new object();
        private DestinationItem _destinationItem;
        /// <summary>
        /// Loads the destination once under double-checked locking. If DalFactory is null, nothing
        /// is cached, the result is false, and the load is retried on the next read. Returns true
        /// only when the destination uses the CustomAcl security model.
        /// </summary>
        protected bool IsCustomAclMode {
            get {
                if (_destinationItem == null) {
                    lock (_destinationItemSync) {
                        if(_destinationItem == null) {
                            _destinationItem = DalFactory?.GetDestinationService().Get(Content.DestinationId);
                        }
                    }
                }
                return _destinationItem != null && (_destinationItem.SecurityModel ==
                    DestinationSecurityModel.CustomAcl);
            }
        }

        #endregion
        public abstract void ProcessUserScript(ref SystemIdentityInfo sii, int curCount, out string scriptTrace);
        public abstract void ProcessGroupsScript(ref SystemIdentityInfo sii, int curCount, out string scriptTrace);
        #endregion
        public abstract string[] GetAvailableColumns(ConnectionItem connection, ContentItem content);
    }
}
