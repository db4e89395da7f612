/*
 * Lets a controller turn an OData PageResult into a different result object.
 */
using Microsoft.AspNet.OData;

namespace RallaRen.Search.WebApp.Controllers.Common
{
    public interface IQueryableController
    {
        object PostProcessPageResult(PageResult pageResult);
    }
}
