using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DorbeRex.Search.DataAccess.Filtering;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal partial class DbAdPrincipalService
    {
        /// <summary>
        /// Pages through one connection's principals with their levels (UsedInLevels). A filter
        /// matches when any of its fields matches (Equals, or Contains on the text); all filters
        /// must match. Page positions are row offsets; the first page has none.
        /// </summary>
        public ResultPage<AdPrincipalItem> GetWithUsageByFilter(int connectionId, IEnumerable<FilterInfo<AdPrincipalItem>> filter, IEnumerable<SortInfo<AdPrincipalItem>> sorting, PageInfo page)
        {
            using (var result = GetQueryable())
            {
                var query = result.Data.Where(x => x.ConnectionId == connectionId);
                foreach (var filterInfo in filter ?? Enumerable.Empty<FilterInfo<AdPrincipalItem>>())
                    query = query.Where(BuildFilter(filterInfo));

                IOrderedQueryable<AdPrincipalItem> ordered = null;
                foreach (var sortInfo in sorting ?? Enumerable.Empty<SortInfo<AdPrincipalItem>>())
                {
                    var key = sortInfo.Field;
                    ordered = sortInfo.SortOrder == SortOrder.Ascending
                        ? (ordered == null ? query.OrderBy(key) : ordered.ThenBy(key))
                        : (ordered == null ? query.OrderByDescending(key) : ordered.ThenByDescending(key));
                }
                query = ordered == null ? query.OrderBy(x => x.Id) : ordered.ThenBy(x => x.Id);

                int start = string.IsNullOrEmpty(page.PageStartPosition) ? 0 : int.Parse(page.PageStartPosition);
                var items = query.Skip(start).Take((int)page.PageSize + 1).ToArray();
                string next = items.Length > page.PageSize ? (start + (int)page.PageSize).ToString() : null;
                string previous = start == 0 ? null : Math.Max(0, start - (int)page.PageSize).ToString();
                return new ResultPage<AdPrincipalItem>(items.Take((int)page.PageSize).ToArray(), page, previous, next);
            }
        }

        private static Expression<Func<AdPrincipalItem, bool>> BuildFilter(FilterInfo<AdPrincipalItem> filterInfo)
        {
            var item = Expression.Parameter(typeof(AdPrincipalItem), "x");
            Expression body = null;
            foreach (var field in filterInfo.Fields)
            {
                var member = Expression.PropertyOrField(item, ExpressionUtils.GetMemberNameFromExpression(field));
                Expression match = filterInfo.FilterType == FilterType.Contains
                    ? Expression.Call(member, typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) }), Expression.Constant(Convert.ToString(filterInfo.Value)))
                    : (Expression)Expression.Equal(member, Expression.Constant(Convert.ChangeType(filterInfo.Value, member.Type), member.Type));
                body = body == null ? match : Expression.OrElse(body, match);
            }
            return Expression.Lambda<Func<AdPrincipalItem, bool>>(body, item);
        }
    }
}
