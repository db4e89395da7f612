/*
 * Exposes HTTP endpoints under a connection route to list, read, create, update and delete user
 * mappings, leaving storage to the base queryable controller built on the user-mapping data
 * service. Create and Update first call Validate, which looks up the AD account in the
 * connection's target directory and writes validity, SID and the resolved account name onto the
 * model. If the result requires confirmation and the client has not set ConfirmUpdate, the model
 * comes back unsaved with a ConfirmationMessage so the client can ask the user and resend it.
 * Saves and deletes are recorded through LogAction on the audit log service.
 */
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using AutoMapper;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.AuditLogging;
using DorbeRex.Search.Logging;
using System;
using System.Linq;
using System.Web.Http;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/connections/{connectionid}/usermappings")]
    public class UserMappingsController : QueryableControllerBase2<UserMappingItem>

    {
        private readonly IMapper _mapper;
        private readonly IDalServiceFactory _dalServiceFactory;
        private IAuditLogService _auditLogService;

        /// <summary>
        /// The base gets a delegate rather than a service instance, so it obtains the user-mapping
        /// service whenever it invokes the delegate.
        /// </summary>
        public UserMappingsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) : base(() => dalServiceFactory.GetUserMappingService(), auditLogService, dalServiceFactory)
        {
            // Id is excluded from the item-to-model map, so AutoMapper leaves the model's Id
            // unset.
            var mapperConfiguration = new MapperConfiguration(
                cfg => cfg.CreateMap<UserMappingItem, UserMappingModel>()
                          .ForMember(x => x.Id, opt => opt.Ignore()));
            this._mapper = mapperConfiguration.CreateMapper();
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;
        }



        protected override UserMappingItem CreateModel([FromBody] UserMappingItem item)
        {
            return _mapper.Map<UserMappingModel>(item);
        }

        #region Controller actions

        [HttpGet]
        [Route("")]
        public override PageResult<UserMappingItem> GetPage(ODataQueryOptions<UserMappingItem> options)
        {
            return base.GetPage(options);
        }

        [Route("{id}")]
        [HttpGet]
        public override UserMappingItem Get(int id)
        {
            return base.Get(id);
        }

        [HttpPut]
        [Route("{id}")]
        public UserMappingModel Update(int id, [FromBody] UserMappingModel model)
        {
            // The stored state is read before anything changes so the audit entry can show it next
            // to the saved result.
            UserMappingItem mappingItemBeforeUpdate = Get(id);
            // clone object without reference, so the old value will not be changed
            var oldValue = ObjectCloneHelper.DeepCopy(model);

            var validationResult = Validate(model);

            // The save goes ahead when nothing needs confirming or when the client has resent the
            // request with ConfirmUpdate set.
            if (!validationResult.RequiresConfirmation || model.ConfirmUpdate)
            {
                // if model is valid or user confirmed the changes, then continue save
                model.Alerts = string.Join(" ", validationResult.ConfirmationMessages) + " " + string.Join(" ", validationResult.ErrorMessages);

                // This runs after Validate, which may have replaced AdAccount with the directory's
                // display identifier.
                model.IsManuallyDefined = !string.IsNullOrEmpty(model.AdAccount);
                var mapping = (UserMappingModel)base.Update(id, model);
                LogAction(_auditLogService, mappingItemBeforeUpdate, mapping, oldValue, "Request logged because of a triggered update on a user mapping.", true);
                return mapping;
            }
            else
            {
                // if there is a warning when validating the user mapping, return and alert the user!
                return model;
            }
        }

        [HttpPost]
        [Route("")]
        public UserMappingModel Create([FromBody] UserMappingModel model)
        {
            var validationResult = Validate(model);

            if (!validationResult.RequiresConfirmation || model.ConfirmUpdate)
            {
                model.IsManuallyDefined = !string.IsNullOrEmpty(model.AdAccount);
                LogAction(_auditLogService, null, null, model, "Request logged because of a triggered create on a user mapping.", false);
                return (UserMappingModel)base.Create(model);
            }
            else
            {
                // if there is a warning when validating the user mapping, return and alert the user!
                return model;
            }
        }

        [HttpDelete]
        [Route("{id}")]
        public override void Delete(int id)
        {
            // The item is fetched before base.Delete so the audit entry still holds the deleted
            // mapping.
            LogAction(_auditLogService, Get(id), null, null, "Request logged because of a triggered delete on a user mapping.", false);
            base.Delete(id);
        } 
        #endregion

        /// <summary>
        /// Validate mutates the model (IsValid, AdSid, AdAccount, ConfirmationMessage) and also
        /// returns the collected messages.
        /// </summary>
        private Common.ValidationResult Validate(UserMappingModel model)
        {
            var validationResult = new Common.ValidationResult();

            var connection = _dalServiceFactory.GetConnectionService().Get(model.ConnectionId);

            try
            {


                var connectionItem = _dalServiceFactory.GetConnectionService().Get(model.ConnectionId);
                var directoryReader = Security.TargetDirectoryFactory.Create(_dalServiceFactory, connectionItem);
                var resolvedUser = directoryReader.GetUserByDisplayIdentifier(model.AdAccount);
                // A resolved user overwrites the typed account with the directory's canonical SID
                // and display name.
                if (resolvedUser != null)
                {
                    model.IsValid = true;
                    model.AdSid = resolvedUser.InternalIdentifier;
                    model.AdAccount = resolvedUser.DisplayIdentifier;
                }
                else
                {
                    model.IsValid = false;
                    validationResult.ConfirmationMessages.Add(string.Format("Cannot resolve user account '{0}'. The mapping will be saved with status 'Invalid'.", model.AdAccount));
                }
            }

            catch (Exception e)
            {
                // Any failure in the lookup, including building the directory reader, is logged at
                // debug level and treated exactly like an unresolved account.
                _logger.Debug("An exception was handled: ", e);
                model.IsValid = false;
                validationResult.ConfirmationMessages.Add(string.Format("Cannot resolve user account '{0}'. The mapping will be saved with status 'Invalid'.", model.AdAccount));
            }

            // A confirmed request clears the prompt; otherwise one message "X" gives "The
            // following validation warnings occurred: \n\n- X\n\nDo you want to save the mapping
            // anyway?".
            if (model.ConfirmUpdate)
                model.ConfirmationMessage = null;
            else if (validationResult.RequiresConfirmation)
                model.ConfirmationMessage = "The following validation warnings occurred: \n\n" + string.Join("", validationResult.ConfirmationMessages.Select(x => "- " + x + "\n").ToArray()) + "\nDo you want to save the mapping anyway?";

            return validationResult;
        }

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(UserMappingsController));
    }
}
