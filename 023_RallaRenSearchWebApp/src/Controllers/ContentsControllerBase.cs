using RallaRen.Search.Security;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Util;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.EncryptorUtil;
using System;

namespace RallaRen.Search.WebApp.Controllers
{
    public class ContentsControllerBase<TItem> : ControllerBase2<TItem> where TItem : ContentItem
    {
        protected IDalServiceFactory _dalServiceFactory;
        protected WebAppUtils _webAppUtils;

        protected PasswordObfuscator<TItem> _passwordObfuscator;
        protected PasswordObfuscator<DatabaseConnectionItem> _dbPasswordObfuscator;
        protected PasswordEncryptor<TItem> _passwordEncryptor;

        public ContentsControllerBase(Func<IDalService<TItem>> dalServiceFunction, IAuditLogService auditLogService, IDalServiceFactory dalServiceFactory) : base(dalServiceFunction, auditLogService, dalServiceFactory)
        {
            _dbPasswordObfuscator = new PasswordObfuscator<DatabaseConnectionItem>(x => new object[] { x }, x => _dalServiceFactory.GetDatabaseConnectionService().Get(x.Id));
        }

        public TModel Update<TModel>(int id, TModel model, ContentItem content) where TModel : TItem
        {
            _passwordObfuscator.Deobfuscate(model);
            _passwordEncryptor.Encrypt(model);

            // Applies only when an existing content is given and its destination changed. The
            // target index name is then rebuilt from the new destination and title.
            if (content != null && content.DestinationId != model.DestinationId)
            {
                model.TargetIndex = _webAppUtils.GetIndexName(model.DestinationId, model.Title);

                // Stored target-specific settings are dropped when the parameter type names
                // differ, as with null against a typed instance.
                if (model.TargetSpecificParameters?.GetType().Name != content.TargetSpecificParameters?.GetType().Name)
                {
                    _dalServiceFactory.GetContentSourceMetadataPropertyService().DeleteAllTargetSpecificSettings(model.Id);
                }
            }
            // Validation is skipped when the model has no parameters or no existing content is
            // given.
            if (model.TargetSpecificParameters != null && content != null)
                model.TargetSpecificParameters.Validate(content.TargetSpecificParameters);

            // Always recomputed from the string form, which overwrites any posted CrawlStartDate.
            model.CrawlStartDate = _webAppUtils.GetCrawlStartDate(model.CrawlStartDateString);      

            return (TModel)base.Update(id, model);
        }
    }
}
