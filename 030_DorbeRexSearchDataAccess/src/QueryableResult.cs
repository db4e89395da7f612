/*
 * Pairs a query with a separate disposable context object. Dispose only calls Context.Dispose, so
 * a null context throws there.
 */
using System;
using System.Linq;

namespace DorbeRex.Search.DataAccess
{
    public class QueryableResult<T> : IDisposable
    {
        public QueryableResult(IQueryable<T> data, IDisposable context)
        {
            Data = data;
            Context = context;
        }

        public IQueryable<T> Data { get; private set; }

        public IDisposable Context { get; private set; }

        #region IDisposable Members

        public void Dispose()
        {
            Context.Dispose();
        }

        #endregion
    }
}
