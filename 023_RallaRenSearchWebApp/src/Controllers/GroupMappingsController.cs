/*
 * Manages the group mappings of a connection: paged and single reads, creation, update and
 * deletion, with each change audited. Create and Update first run Validate, which resolves the AD
 * account through the connection's target directory and fills in the group's identifiers. If the
 * account cannot be resolved, Validate marks the mapping Invalid and collects confirmation
 * messages instead. A mapping that needs confirmation is saved only when the client sends it again
 * with ConfirmUpdate set; otherwise it is returned unsaved with ConfirmationMessage filled in.
 * Items from the base class pass through an AutoMapper map into GroupMappingModel.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using AutoMapper;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.DataAccess;
using RallaRen.Search.WebApp.Configuration;
using RallaRen.Search.Security;
using DorbeRex.Search.Logging;
using RallaRen.Search.WebApp.Models.Facade;
using DorbeRex.Search.DataAccess.AuditLogging;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/connections/{connectionid}/groupmappings")]
    public class GroupMappingsController : QueryableControllerBase2<GroupMappingItem>
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(GroupMappingsController));
        private readonly IMapper _mapper;
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly IAuditLogService _auditLogService;

        public GroupMappingsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) : base(() => dalServiceFactory.GetGroupMappingService(), auditLogService, dalServiceFactory)
        {
            // Id is left unmapped, so every model built here keeps the default Id of a new
            // GroupMappingModel.
            var config = new MapperConfiguration(cfg =>
            {
                ////ignore the Id property, not needed
                cfg.CreateMap<GroupMappingItem, GroupMappingModel>().ForMember(x => x.Id, opt => opt.Ignore());
            });
            _mapper = config.CreateMapper();

            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;
        }

        protected override GroupMappingItem CreateModel(GroupMappingItem item)
        {
            // The result is a GroupMappingModel typed as GroupMappingItem; Create and Update
            // depend on this when they cast base results back to GroupMappingModel.
            return _mapper.Map<GroupMappingModel>(item);
        }

        [HttpGet]
        [Route("")]
        public override PageResult<GroupMappingItem> GetPage(ODataQueryOptions<GroupMappingItem> options)
        {
            return base.GetPage(options);
        }

        [Route("{id}")]
        [HttpGet]
        public override GroupMappingItem Get(int id)
        {
            return base.Get(id);
        }

        [HttpPost]
        [Route("")]
        public GroupMappingModel Create([FromBody] GroupMappingModel model)
        {
            var validationResult = Validate(model);

            // The mapping is saved when validation raised nothing that needs confirmation, or when
            // the client has already confirmed.
            if (!validationResult.RequiresConfirmation || model.ConfirmUpdate)
            {
                // A mapping counts as manually defined whenever an AD account is given.
                model.IsManuallyDefined = !string.IsNullOrEmpty(model.AdAccount);
                this.LogAction(this._auditLogService, null, null, model, "Action logged because of a triggered create on group mappings.", false);
                return (GroupMappingModel)base.Create(model);
            }
            else
            {
                // The unconfirmed path still writes an audit entry, but returns the model unsaved
                // with the ConfirmationMessage set by Validate.
                this.LogAction(this._auditLogService, null, null, model, "Action logged because of a triggered create on group mappings.", false);
                return model;
            }
        }

        [HttpPut]
        [Route("{id}")]
        public GroupMappingModel Update(int id, [FromBody] GroupMappingModel model)
        {
            var validationResult = Validate(model);
            var oldItem = (GroupMappingModel)Get(id);
            // A deep copy of the stored mapping is taken before the update and passed to LogAction
            // together with the old item.
            var deepItem = ObjectCloneHelper.DeepCopy<GroupMappingModel>(oldItem);

            if (!validationResult.RequiresConfirmation || model.ConfirmUpdate)
            {
                model.IsManuallyDefined = !string.IsNullOrEmpty(model.AdAccount);
                // Alerts joins the confirmation messages and the error messages with spaces; one
                // confirmation message M and no errors give "M ".
                model.Alerts = string.Join(" ", validationResult.ConfirmationMessages) + " " + string.Join(" ", validationResult.ErrorMessages);
                var updated = (GroupMappingModel)base.Update(id, model);
                this.LogAction(this._auditLogService, oldItem, updated, deepItem, "Action logged because of a triggered update on group mappings.", true);
                return updated;
            }
            else
            {
                this.LogAction(this._auditLogService, oldItem, model, deepItem, "Action logged because of a triggered update on group mappings.", true);
                return model;
            }
        }

        [HttpDelete]
        [Route("{id}")]
        public override void Delete(int id)
        {
            base.Delete(id);
            this.LogAction(this._auditLogService, null, null, id, "Action logged because of a triggered delete on group mappings.", false);
        }

        /// <summary>
        /// Validate rewrites the model as well as returning messages: Status, ADSid, AdAccount,
        /// Type and ConfirmationMessage can all change.
        /// </summary>
        private ValidationResult Validate(GroupMappingModel model)
        {
            var result = new ValidationResult();
            // The connection is loaded even when no AD account is given, although only the
            // directory lookup uses it.
            var connection = _dalServiceFactory.GetConnectionService().Get(model.ConnectionId); 
            
            if (!string.IsNullOrEmpty(model.AdAccount))
            {

                try
                {
                    // Any failure from here on, from creating the directory to a group that is not
                    // found, ends in the catch below.
                    var directory = Security.TargetDirectoryFactory.Create(_dalServiceFactory, connection);
                    var group = directory.GetGroupByDisplayIdentifier(model.AdAccount);
                    
                        if (group != null)
                        {
                            // Ensure the status is PendingActivation before expanding, otherwise the model.Status can be set to an invalid status
                            model.Status = GroupMappingStatus.PendingActivation;

                            model.ADSid = group.InternalIdentifier;
                            // AdAccount is replaced by the directory's display identifier, so the
                            // saved value follows the form the directory uses.
                            model.AdAccount = group.DisplayIdentifier;
                            // A UserSignedIntoProvider mapping becomes an ActiveDirectoryGroup
                            // once its account resolves to a group.
                            if (model.Type == GroupMappingType.UserSignedIntoProvider) model.Type = GroupMappingType.ActiveDirectoryGroup;
                        }
                        else
                        {
                            throw new ApplicationException("Group was not found in traget directory");
                        }
                    
                }
                catch (Exception ex)
                {
                    _logger.Debug("An exception was handled: ", ex);
                    // The mapping is kept but marked Invalid, and a message naming the account is
                    // added to the confirmation list.
                    model.Status = GroupMappingStatus.Invalid;
                    result.ConfirmationMessages.Add(string.Format("Cannot resolve group account '{0}'. The mapping will be saved with status 'Invalid'.", model.AdAccount));
                }
            }

            // A confirmed request clears any earlier ConfirmationMessage; otherwise the messages
            // become a bulleted prompt, so one message M gives a header, "- M", and the closing
            // question.
            if (model.ConfirmUpdate)
            {
                model.ConfirmationMessage = null;
            }
            else if (result.RequiresConfirmation)
            {
                model.ConfirmationMessage = "The following validation warnings occurred: \n\n" +
                    string.Join("", result.ConfirmationMessages.Select(x => "- " + x + "\n").ToArray()) +
                    "\nDo you want to save the mapping anyway?";
            }

            return result;
        }
    }
}
