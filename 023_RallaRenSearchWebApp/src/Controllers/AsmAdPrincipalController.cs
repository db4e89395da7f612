/*
 * Serves a paged, OData-queryable list of directory principals for one connection, then fills in
 * each entry's Name from the target directory. The constructor loads the connection named by the
 * route id and builds a directory reader for it. GetPage lets the base class run the query and
 * page the rows, then looks up every row by its Sid.
 */
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using RallaRen.Search.WebApp.Controllers.Common;
using Microsoft.AspNet.OData.Query;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.OData;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/connections/{connectionid}/asmadprincipal")]
    public class AsmAdPrincipalController : QueryableControllerBase2<AdPrincipalItem>
    {
        private readonly ITargetDirectoryReader targetDirectory;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(AsmAdPrincipalController));

        public AsmAdPrincipalController(
            IDalServiceFactory dalServiceFactory,
            [FromUri] int connectionid
            )
            : base(() => dalServiceFactory.GetAdPrincipalService())
        {
            var connection = dalServiceFactory.GetConnectionService().Get(connectionid);
            targetDirectory = TargetDirectoryFactory.Create(dalServiceFactory, connection);
        }

        [HttpGet]
        [Route("")]
        public override PageResult<AdPrincipalItem> GetPage(ODataQueryOptions<AdPrincipalItem> options)
        {
            var result = base.GetPage(options);
            Parallel.ForEach(result, item =>
            {
                // Rows are resolved in parallel. PrincipalType is lowered before comparing, so
                // "User" also takes this path, while any other value is looked up as a group; a
                // null lookup gives "Unknown".
                if (item.PrincipalType.ToLower() == "user")
                {
                    var user = targetDirectory.GetUserByInternalIdentifier(item.Sid);
                    item.Name = user == null ? "Unknown" : user.DisplayIdentifier;
                }
                else
                {
                    var group = targetDirectory.GetGroupByInternalIdentifier(item.Sid);
                    item.Name = group == null ? "Unknown" : group.DisplayIdentifier;
                }
            });
            return result;
        }

        protected override AdPrincipalItem CreateModel(AdPrincipalItem item)
        {
            return item;
        }
    }
}
