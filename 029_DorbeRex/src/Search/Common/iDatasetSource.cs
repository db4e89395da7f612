using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Common
{
	/// <summary>
	/// This is a content source which will produce rows of data
	/// and then use that data to update (via delete/insert) the search index.
	/// </summary>
	public abstract class iDatasetSource
	{
		// Define an object for locking caches
		private readonly object _lockObj = new object();
		// Define dataset cache and queue
		private readonly Hashtable _datasetCache = Hashtable.Synchronized(new Hashtable());
		/// <summary>
		/// Each cached entry sits in both the hashtable and this queue. The queue keeps insertion
		/// order, so the oldest entry, which also expires first, is always at the head.
		/// </summary>
		private readonly Queue _datasetQueue = Queue.Synchronized(new Queue());

		/// <summary>
		/// Initialize the state of the Data Source
		/// </summary>
		/// <param name="dsConnectionItem">Data Source Connection</param>
		/// <param name="dsContentItem">Data Source Content</param>
		/// <param name="source">Source Index</param>
		/// <param name="mappingParams">Data mapping parameters</param>
		public virtual void Init(DsConnectionItem dsConnectionItem,
			DsContentItem dsContentItem, int source, Dictionary<string, DatasetMappingParameterValue> mappingParams)
		{
			// Initialize fields
			sourceID = source;

			DataSetItem = dsContentItem;

			if (DataSetItem == null)
				throw new ApplicationException($"No dataset content item found for:{source}");

			title = DataSetItem.Title;
			ConnectionItem = dsConnectionItem;
			// With no mapping parameters, paramMap keeps whatever it held before. Init does not
			// clear it.
			if (mappingParams == null || !mappingParams.Any())
				return;

			// Initialize mapping properties
			foreach (var item in mappingParams)
			{
				var mproperties = new DSParams
				{
					fromcol = item.Value.Column,
					toparam = item.Key,
					defval = item.Value.DefaultValue,
					isAdvanced = item.Value.IsValueScripted,
					scriptDef = item.Value.ScriptText
				};
				// Keying by target parameter means a later mapping to the same parameter replaces
				// the earlier one.
				paramMap[mproperties.toparam] = mproperties;
			}
		}

		/// <summary>
		/// Abstract method implementation for retrieving a dataset
		/// </summary>
		/// <param name="parameters">The input parameters</param>
		/// <returns>DataSet implementation</returns>
		public DataSet GetDataSet(NameValueCollection parameters)
		{
			// With caching off the key stays empty. GetCachedDataset then returns null before the
			// key is ever used.
			var key = "";
			if (dsCont.EnableCaching)
			{
                var sb = new StringBuilder("");

				// The key follows the collection's key order, so the same values added in a
				// different order give a different key and miss the cache. For example, a=1, b=2
				// gives "a=1&b=2&". A key with several values is written once with its values
				// comma-joined.
				foreach (string pName in parameters.Keys)
				{
                    sb.Append(pName + "=" + parameters[pName] + "&");
				}
				key = sb.ToString();
			}

			// Check to see if it exists
			var ds = GetCachedDataset(key);

			// Exists in the cache; returned cached value
			if (ds != null) return ds;
			// else
			// get a dataset from the source
			ds = DoGetDataSet(parameters);
			// cache retrieved data
			SetCachedDataset(key, ds);
			return ds;
		}

		/// <summary>
		/// Abstract definition for the DoGetDataSet method.
		/// </summary>
		/// <param name="parameters">The input key/value dictionary of call parameters</param>
		/// <returns></returns>
		public abstract DataSet DoGetDataSet(NameValueCollection parameters);

		/// <summary>
		/// Abstract method implementation which generates meta
		/// properties.
		/// </summary>
		/// <param name="tcontentId">The remote unique record id</param>
		/// <param name="lmc">An OmniSearch connection</param>
		/// <param name="createManaged">Is the call for creating the target schema?</param>
		/// <param name="dsContentItem"></param>
		/// <param name="existingMeta">Previously defined metadata</param>
		/// <param name="dalServiceFactory"></param>
		/// <returns>A collection of meta properties that are the managed properties for the OmniSearch index.</returns>
		public abstract DSMetaPropertiesCollection GenMeta(string tcontentId, DsConnectionItem lmc, bool createManaged, DsContentItem dsContentItem, DSMetaPropertiesCollection existingMeta, IDalServiceFactory dalServiceFactory);

		protected DataSet GetCachedDataset(string key)
		{

			lock (_lockObj)
			{
				// If caching is disabled, return null
				if (!dsCont.EnableCaching) return null;

				if (!_datasetCache.ContainsKey(key)) return null;

				var entry = (DSCacheItem)_datasetCache[key];
				// A stale entry is not removed here. Only SetCachedDataset purges entries, and it
				// does so oldest first.
				if (entry == null || entry.Expired()) return null;
				
				return entry.ds;
			}
		}

		protected void SetCachedDataset(string key, DataSet value)
		{
			// A timeout of 5 seconds or less disables storing, although lookups still run. A null
			// result is never cached, so the next call asks the source again.
			if (!dsCont.EnableCaching || !(dsCont.CacheTimeout > 5) || value == null) return;

			lock (_lockObj)
			{
				// remove expired items
				if (_datasetQueue.Count > 0)
				{
					DSCacheItem item = (DSCacheItem)_datasetQueue.Peek();
					// All entries share one timeout and are added in time order, so the scan can
					// stop at the first unexpired head.
					while (item.Expired())
					{
						_datasetCache.Remove(item.key);
						_datasetQueue.Dequeue();
						_datasetQueue.TrimToSize();
						if (_datasetQueue.Count == 0)
						{
							break;
						}
						item = (DSCacheItem)_datasetQueue.Peek();
					}

				}

				// remove items that would fill our queue - keep one open spot for new item
				if (_datasetQueue.Count > 0 && _datasetQueue.Count >= DataSetItem.CacheCapacity)
				{
					var item = (DSCacheItem)_datasetQueue.Dequeue();
					_datasetCache.Remove(item.key);
					_datasetQueue.TrimToSize();
				}

				// This only happens when an unexpired entry already has the key, for example when
				// a concurrent caller cached it first. The existing entry is kept, so the new data
				// is not stored.
				if (_datasetCache.ContainsKey(key)) return;
				// The timeout comes from DataSetItem, which is the same object as dsCont, so both
				// the guard and the expiry read one setting.
				var newItem = new DSCacheItem(value, key, DataSetItem.CacheTimeout);
				_datasetQueue.Enqueue(newItem);
				_datasetCache[key] = newItem;
			}
		}

        protected DsConnectionItem ConnectionItem
        {
            get => _dsConn;
            set => _dsConn = value;
        }

        public DsContentItem DataSetItem
        {
            get => dsCont;
            set => dsCont = value;
        }

        #region Fields
		public int sourceID = -1;
		public string title = "";
		public Hashtable paramMap = Hashtable.Synchronized(new Hashtable());
		private DsConnectionItem _dsConn;
		public DsContentItem dsCont;
        #endregion
    }

    public class DSCacheItem
    {
        public DataSet ds;
        public string key;
        public DateTime expireDate;
        public DateTime createDate = DateTime.Now;

        public DSCacheItem(DataSet data, string thekey, int keep)
        {
            ds = data;
            key = thekey;
            // The expiry is fixed at construction. For example, created at 10:00:00 with keep=60,
            // the entry expires at 10:01:00.
            expireDate = createDate.AddSeconds(keep);
        }

        public bool Expired()
        {
            // The entry counts as expired at the exact expiry instant, not only after it.
            return expireDate.CompareTo(DateTime.Now) <= 0;
        }


    }
}
