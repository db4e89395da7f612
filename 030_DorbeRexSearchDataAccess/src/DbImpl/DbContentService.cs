/*
 * Loads and saves content items for the store that the constructor names "ContentSources" through
 * the DbDalServiceBase plumbing. It also offers lookups by title, connection, cache database,
 * master content and target index. When a row is read, CreateDataObjectFromDbItem uses the Type
 * column to pick an entry from _mappers, which creates the concrete entity;
 * UpdateDataObjectFromDatabaseItem then lets that mapper unpack the type-specific data before
 * copying the shared columns and deserializing the complex ones. Writing runs the other way:
 * CreateColumnValuesFromDataObject checks the title, serializes through the mapper chosen by
 * ContentType and through DbHelper, and appends the result to the base class's values. The
 * _mappers keys link both directions, so a type string must match exactly on read and on write,
 * and the query methods only build parameterized WHERE clauses for GetByFilter or
 * GetSelectedColumnsByFilter.
 */
using Microsoft.Data.SqlClient;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using DorbeRex.Search.DataAccess.ListImpl;
using System;
using System.Collections.Generic;
using System.Linq;
using static DorbeRex.Search.DataAccess.DbImpl.DbHelper;

// Db type name is ContentSources. Don't rename the service

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Class of DbContentService used to get content db query.
    /// </summary>
    /// <typeparam name="T">Content Item</typeparam>
    /// <seealso cref="DorbeRex.Search.DataAccess.DbImpl.DbDalServiceBase&lt;T&gt;" />
    /// <seealso cref="DorbeRex.Search.Service.Interfaces.IContentService&lt;T&gt;" />
    public class DbContentService<T> : DbDalServiceBase<T>, IContentService<T> where T : ContentItem, new()
    {
        /// <summary>
        /// Reading picks a mapper by the row's Type column and writing picks one by
        /// item.ContentType, so a content type string must match a key here exactly, using the
        /// default case-sensitive string comparer. A type without an entry makes the indexer throw
        /// KeyNotFoundException, and a null type throws ArgumentNullException. The mappers create
        /// the concrete entity and handle the per-type data kept in the TypeSpecificData column.
        /// </summary>
        private readonly IDictionary<string, IMapper<ContentItem>> _mappers = new Dictionary<string, IMapper<ContentItem>>() {
            {"WebService Content", new WsContentMapper() },
            {"Sql Content", new SqlContentMapper()},
        };

        /// <summary>
        /// Column descriptors pair a database column name with its SQL type and with the CLR type
        /// that ReadColumnValue returns and CreateColumnValue accepts. Shared columns such as
        /// Title, Type and ModifiedAt come from CommonColumns instead.
        /// </summary>
        private static class Columns
        {
            /// <summary>
            /// Read back into NullableId when a row is loaded; it is not among the values this
            /// class writes.
            /// </summary>
            public static readonly Column<int> ID = new Column<int>("ID", System.Data.SqlDbType.Int);
            public static readonly Column<int> ConnectionId = new Column<int>("ConnectionId", System.Data.SqlDbType.Int);
            public static readonly Column<int> DestinationId = new Column<int>("DestinationId", System.Data.SqlDbType.Int);
            public static readonly Column<string> TargetIndex = new Column<string>("TargetIndex", System.Data.SqlDbType.NVarChar);
            public static readonly Column<int> CacheDatabaseConnectionId = new Column<int>("CacheDatabaseConnectionId", System.Data.SqlDbType.Int);
            public static readonly Column<bool> EnableIndexing = new Column<bool>("EnableIndexing", System.Data.SqlDbType.Bit);
            public static readonly Column<int> MaxFileSize = new Column<int>("MaxFileSize", System.Data.SqlDbType.Int);
            public static readonly Column<int> MaxTextSize = new Column<int>("MaxTextSize", System.Data.SqlDbType.Int);
            public static readonly Column<int> MaxPageSize = new Column<int>("MaxPageSize", System.Data.SqlDbType.Int);
            public static readonly Column<string> PropertyPrefix = new Column<string>("PropertyPrefix", System.Data.SqlDbType.NVarChar);
            public static readonly Column<bool> DefaultIsActive = new Column<bool>("DefaultIsActive", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsRefinable = new Column<bool>("DefaultIsRefinable", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsRetrievable = new Column<bool>("DefaultIsRetrievable", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsSearchable = new Column<bool>("DefaultIsSearchable", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsFullTextIndex = new Column<bool>("DefaultIsFullTextIndex", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsExactMatch = new Column<bool>("DefaultIsExactMatch", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsSortable = new Column<bool>("DefaultIsSortable", System.Data.SqlDbType.Bit);
            public static readonly Column<string> FullCrawlSchedule = new Column<string>("FullCrawlSchedule", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> IncrementalCrawlSchedule = new Column<string>("IncrementalCrawlSchedule", System.Data.SqlDbType.NVarChar);
            public static readonly Column<DateTime> CrawlStartDate = new Column<DateTime>("CrawlStartDate", System.Data.SqlDbType.DateTime);
            public static readonly Column<string> DatasetMappingsData = new Column<string>("DatasetMappingsData", System.Data.SqlDbType.NVarChar);
            public static readonly Column<bool> FullCrawlNeeded = new Column<bool>("FullCrawlNeeded", System.Data.SqlDbType.Bit);
            /// <summary>
            /// The descriptor's field name differs from the stored column name, so column lists and
            /// filters must use "TroubleshootStartDate"; the nullable type allows a missing date.
            /// </summary>
            public static readonly Column<DateTime?> TroubleshootingStartDate = new Column<DateTime?>("TroubleshootStartDate", System.Data.SqlDbType.DateTime);
            public static readonly Column<string> ItemAuthor = new Column<string>("ItemAuthor", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> ScriptableData = new Column<string>("ScriptableData", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> UnstructuredDataOption = new Column<string>("UnstructuredDataOption", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> ItemExtension = new Column<string>("ItemExtension", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> ItemTitle = new Column<string>("ItemTitle", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> ItemUrl = new Column<string>("ItemUrl", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> ItemContainerUrl = new Column<string>("ItemContainerUrl", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> ExtraScript = new Column<string>("ExtraScript", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> FilterScript = new Column<string>("FilterScript", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> SecurityAclScript = new Column<string>("SecurityAclScript", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> CewsOutputProperties = new Column<string>("CewsOutputProperties", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> PostProcessingMethod = new Column<string>("PostProcessingMethod", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> PipelineServiceUrl = new Column<string>("PipelineServiceUrl", System.Data.SqlDbType.NVarChar);
            public static readonly Column<bool> PushIncrementalCrawlMode = new Column<bool>("PushIncrementalCrawlMode", System.Data.SqlDbType.Bit);
            /// <summary>
            /// Nullable so that an item without a master can store and read back null;
            /// GetByMasterContent filters on this column.
            /// </summary>
            public static readonly Column<int?> MasterContentId = new Column<int?>("MasterContentId", System.Data.SqlDbType.Int);
            public static readonly Column<string> TargetSpecificParameters = new Column<string>("TargetSpecificParameters", System.Data.SqlDbType.NVarChar);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DbContentService{T}"/> class.
        /// </summary>
        /// <param name="connectionString">The database connection string.</param>
        public DbContentService(string connectionString) : base(connectionString, "ContentSources")
        {
        }

        /// <summary>
        /// Creates the data object from database item.
        /// </summary>
        /// <param name="dbItem">The database item.</param>
        /// <param name="dataReaderColumns">The integer data reader columns.</param>
        /// <returns></returns>
        protected override T CreateDataObjectFromDbItem(SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            // The mapper choice rests on the Type column alone, so a row whose type has no entry
            // in _mappers stops the load with an exception rather than yielding a partly filled
            // item.
            string type = ReadColumnValue(CommonColumns.Type, dbItem, dataReaderColumns);
            // The mapper builds the concrete object for this content type, and the cast to T
            // throws InvalidCastException if that object is not a T.
            var item = (T)_mappers[type].CreateEmptyEntity();
            // The new entity is filled by the same routine that refreshes existing objects, so
            // both paths read the columns the same way.
            UpdateDataObjectFromDatabaseItem(item, dbItem, dataReaderColumns);
            return item;
        }

        /// <summary>
        /// Builds the full set of values to write: it validates the title, serializes the complex
        /// properties and then appends these values to the ones the base class supplies.
        /// </summary>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(T item)
        {
            // Null and empty titles are both rejected, and the exception reports the parameter
            // name "Title".
            if (string.IsNullOrEmpty(item.Title))
            {
                throw new ArgumentNullException(nameof(item.Title), @"Cannot insert null Title");
            }

            // The array is evaluated in order, so an unknown ContentType throws from the mapper
            // lookup and no list is returned. Schedules, mappings, output properties and the
            // scriptable item properties are stored as strings through SerializeProperty, which
            // the read path reverses with DeserializeProperty; scripts, URLs and the method name
            // are stored as they are. TargetSpecificParameters uses the null-conditional call, so
            // a null value is written as null instead of throwing NullReferenceException.
            var databaseColumValues = new ColumnValueBase[]
            {
                CommonColumns.Title.CreateColumnValue(item.Title),
                CommonColumns.Type.CreateColumnValue(item.ContentType),
                CommonColumns.TypeSpecificData.CreateColumnValue(_mappers[item.ContentType].SerializeTypeSpecificData(item)),
                Columns.ConnectionId.CreateColumnValue(item.ConnectionId),
                Columns.DestinationId.CreateColumnValue(item.DestinationId),
                Columns.MasterContentId.CreateColumnValue(item.MasterContentId),
                Columns.TargetIndex.CreateColumnValue(item.TargetIndex),

                Columns.CacheDatabaseConnectionId.CreateColumnValue(item.CacheDatabaseConnectionId),
                Columns.EnableIndexing.CreateColumnValue(item.EnableIndexing),
                Columns.TroubleshootingStartDate.CreateColumnValue(item.TroubleshootStartDate),

                Columns.MaxFileSize.CreateColumnValue(item.MaxFileSize),
                Columns.MaxTextSize.CreateColumnValue(item.MaxTextSize),
                Columns.MaxPageSize.CreateColumnValue(item.MaxPageSize),

                Columns.PropertyPrefix.CreateColumnValue(item.PropertyPrefix),
                Columns.DefaultIsActive.CreateColumnValue(item.DefaultIsActive),
                Columns.DefaultIsRefinable.CreateColumnValue(item.DefaultIsRefinable),
                Columns.DefaultIsRetrievable.CreateColumnValue(item.DefaultIsRetrievable),
                Columns.DefaultIsSearchable.CreateColumnValue(item.DefaultIsSearchable),
                Columns.DefaultIsFullTextIndex.CreateColumnValue(item.DefaultIsFullTextIndex),
                Columns.DefaultIsExactMatch.CreateColumnValue(item.DefaultIsExactMatch),
                Columns.DefaultIsSortable.CreateColumnValue(item.DefaultIsSortable),

                Columns.FullCrawlSchedule.CreateColumnValue(SerializeProperty(item.FullCrawlSchedule)),
                Columns.IncrementalCrawlSchedule.CreateColumnValue(SerializeProperty(item.IncrementalCrawlSchedule)),
                Columns.CrawlStartDate.CreateColumnValue(item.CrawlStartDate),
                Columns.DatasetMappingsData.CreateColumnValue(SerializeProperty(item.DatasetMappings)),
                Columns.FullCrawlNeeded.CreateColumnValue(item.FullCrawlNeeded),

                Columns.ItemAuthor.CreateColumnValue(SerializeProperty(item.ItemAuthor)),
                Columns.ScriptableData.CreateColumnValue(SerializeProperty(item.ScriptableData)),
                Columns.ItemExtension.CreateColumnValue(SerializeProperty(item.ItemExtension)),
                Columns.ItemTitle.CreateColumnValue(SerializeProperty(item.ItemTitle)),
                Columns.ItemUrl.CreateColumnValue(SerializeProperty(item.ItemUrl)),
                Columns.ItemContainerUrl.CreateColumnValue(SerializeProperty(item.ItemContainerUrl)),

                Columns.ExtraScript.CreateColumnValue(item.ExtraScript),
                Columns.FilterScript.CreateColumnValue(item.FilterScript),
                Columns.SecurityAclScript.CreateColumnValue(item.SecurityAclScript),

                Columns.PostProcessingMethod.CreateColumnValue(item.PostProcessingMethod),
                Columns.PipelineServiceUrl.CreateColumnValue(item.PipelineServiceUrl),
                Columns.CewsOutputProperties.CreateColumnValue(SerializeProperty(item.CewsOutputProperties)),
                Columns.UnstructuredDataOption.CreateColumnValue(item.UnstructuredDataOption),
                Columns.PushIncrementalCrawlMode.CreateColumnValue(item.PushIncrementalCrawlMode),
                Columns.TargetSpecificParameters.CreateColumnValue(item.TargetSpecificParameters?.Serialize())
            };

            // The base class supplies its own column values first, and the content-specific ones
            // are appended after them.
            var values = base.CreateColumnValuesFromDataObject(item);
            values.AddRange(databaseColumValues);
            return values;
        }

        /// <summary>
        /// Creates the T data object.
        /// </summary>
        /// <returns>Content Item</returns>
        public override T Create()
        {
            // Unlike loading from a row, this does not consult _mappers, so the object's concrete
            // type is exactly T.
            return new T();
        }

        /// <summary>
        /// Updates the data object from database item.
        /// </summary>
        /// <param name="dataObject">The data object.</param>
        /// <param name="dbItem">The database item.</param>
        /// <param name="dataReaderColumns">The integer data reader columns.</param>
        protected override void UpdateDataObjectFromDatabaseItem(T dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            // Type and TypeSpecificData are read first so the mapper can fill its per-type fields
            // before the shared columns are copied.
            string type = ReadColumnValue(CommonColumns.Type, dbItem, dataReaderColumns);
            string serializedItem = ReadColumnValue(CommonColumns.TypeSpecificData, dbItem, dataReaderColumns);

            // Both strings must be non-empty; a row with no type-specific data skips the mapper
            // and keeps the entity's defaults for those fields. Because this runs before the
            // assignments below, a shared property that the mapper might also set ends up with the
            // column value.
            if (!string.IsNullOrEmpty(serializedItem) && !string.IsNullOrEmpty(type))
                _mappers[type].DeserializeTypeSpecificData(serializedItem, dataObject);

            dataObject.Title = ReadColumnValue(CommonColumns.Title, dbItem, dataReaderColumns);
            // These plain columns are copied as read, with no empty or zero check.
            dataObject.ConnectionId = ReadColumnValue(Columns.ConnectionId, dbItem, dataReaderColumns);
            dataObject.CacheDatabaseConnectionId = ReadColumnValue(Columns.CacheDatabaseConnectionId, dbItem, dataReaderColumns);
            dataObject.TargetIndex = ReadColumnValue(Columns.TargetIndex, dbItem, dataReaderColumns);
            dataObject.EnableIndexing = ReadColumnValue(Columns.EnableIndexing, dbItem, dataReaderColumns);
            dataObject.CrawlStartDate = ReadColumnValue(Columns.CrawlStartDate, dbItem, dataReaderColumns);

            // Each schedule is deserialized only when the stored string is non-empty; a null or
            // empty column leaves the schedule the entity already holds instead of setting it to
            // null.
            string serializedFullCrawlSchedule = ReadColumnValue(Columns.FullCrawlSchedule, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(serializedFullCrawlSchedule))
                dataObject.FullCrawlSchedule = DbHelper.DeserializeProperty<ContentItem.ScheduleSettings>(serializedFullCrawlSchedule);

            string serializedIncrementalCrawlSchedule = ReadColumnValue(Columns.IncrementalCrawlSchedule, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(serializedIncrementalCrawlSchedule))
                dataObject.IncrementalCrawlSchedule = DbHelper.DeserializeProperty<ContentItem.ScheduleSettings>(serializedIncrementalCrawlSchedule);

            dataObject.MaxPageSize = ReadColumnValue(Columns.MaxPageSize, dbItem, dataReaderColumns);

            dataObject.PropertyPrefix = ReadColumnValue(Columns.PropertyPrefix, dbItem, dataReaderColumns);
            dataObject.DefaultIsActive = ReadColumnValue(Columns.DefaultIsActive, dbItem, dataReaderColumns);
            dataObject.DefaultIsRefinable = ReadColumnValue(Columns.DefaultIsRefinable, dbItem, dataReaderColumns);
            dataObject.DefaultIsRetrievable = ReadColumnValue(Columns.DefaultIsRetrievable, dbItem, dataReaderColumns);
            dataObject.DefaultIsSearchable = ReadColumnValue(Columns.DefaultIsSearchable, dbItem, dataReaderColumns);
            dataObject.DefaultIsFullTextIndex = ReadColumnValue(Columns.DefaultIsFullTextIndex, dbItem, dataReaderColumns);
            dataObject.DefaultIsExactMatch = ReadColumnValue(Columns.DefaultIsExactMatch, dbItem, dataReaderColumns);
            dataObject.DefaultIsSortable = ReadColumnValue(Columns.DefaultIsSortable, dbItem, dataReaderColumns);

            dataObject.MaxFileSize = ReadColumnValue(Columns.MaxFileSize, dbItem, dataReaderColumns);
            dataObject.MaxTextSize = ReadColumnValue(Columns.MaxTextSize, dbItem, dataReaderColumns);

            // The row id is stored through NullableId.
            dataObject.NullableId = ReadColumnValue(Columns.ID, dbItem, dataReaderColumns);
            var destinationId = ReadColumnValue(Columns.DestinationId, dbItem, dataReaderColumns);
            // A stored 0 counts as no destination: with destinationId 0 the assignment is skipped
            // and DestinationId keeps its current value, while a stored 5 is copied.
            if (!Convert.IsDBNull(destinationId) && !destinationId.Equals(0))
            {
                dataObject.DestinationId = destinationId;
            }
            // A null MasterContentId leaves the property untouched; the write side stores the
            // nullable value as it is.
            var masterContentId = ReadColumnValue(Columns.MasterContentId, dbItem, dataReaderColumns);
            if (masterContentId != null)
            {
                dataObject.MasterContentId = masterContentId;
            }

            // The dataset mappings array is replaced only when the column holds text.
            var serializedMappings = ReadColumnValue(Columns.DatasetMappingsData, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(serializedMappings))
                dataObject.DatasetMappings = DbHelper.DeserializeProperty<DatasetMappingModel[]>(serializedMappings);

            // SecurityMode is set to property on every load, whatever the row contains; the write
            // path has no column for it.
            dataObject.SecurityMode = ContentSecurityMode.property;

            // FullCrawlNeeded is copied directly from its bit column.
            dataObject.FullCrawlNeeded = ReadColumnValue(Columns.FullCrawlNeeded, dbItem, dataReaderColumns);

            // The six scriptable item properties are restored in a helper, each under the same
            // non-empty rule as the schedules.
            UpdateItemDefinitionProperties(dataObject, dbItem, dataReaderColumns);

            // Scripts
            dataObject.ExtraScript = ReadColumnValue(Columns.ExtraScript, dbItem, dataReaderColumns);
            dataObject.FilterScript = ReadColumnValue(Columns.FilterScript, dbItem, dataReaderColumns);
            dataObject.SecurityAclScript = ReadColumnValue(Columns.SecurityAclScript, dbItem, dataReaderColumns);

            // The post-processing method, pipeline URL and output property definitions are
            // restored with their own skip rules.
            UpdateContentEnrcihmentProperties(dataObject, dbItem, dataReaderColumns);
            
            dataObject.PushIncrementalCrawlMode = ReadColumnValue(Columns.PushIncrementalCrawlMode, dbItem, dataReaderColumns);
            var troubleShootingDate = ReadColumnValue(Columns.TroubleshootingStartDate, dbItem, dataReaderColumns);
            // A default DateTime counts as no troubleshooting date, so the property keeps its
            // current value; any other date is copied.
            if (!Convert.IsDBNull(troubleShootingDate) && !troubleShootingDate.Equals(new DateTime()))
            {
                dataObject.TroubleshootStartDate = troubleShootingDate;                
            }

            var targetIndex = ReadColumnValue(Columns.TargetIndex, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(targetIndex))
            {
                dataObject.TargetIndex = targetIndex;
            }

            var unstructuredDataOption = ReadColumnValue(Columns.UnstructuredDataOption, dbItem, dataReaderColumns);
            // An empty option string leaves the entity's existing UnstructuredDataOption in place.
            if (!string.IsNullOrEmpty(unstructuredDataOption))
                dataObject.UnstructuredDataOption = unstructuredDataOption;

            // ModifiedAt comes from the shared columns and is the value GetModifiedDates returns
            // for each item.
            dataObject.ModifiedAt = ReadColumnValue(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);

            // Unlike the neighbouring fields, this is assigned without a check, so whatever
            // SpecificParameters.Deserialize returns for an empty column replaces the current
            // value.
            dataObject.TargetSpecificParameters = SpecificParameters.Deserialize<SpecificParameters>(ReadColumnValue(Columns.TargetSpecificParameters, dbItem, dataReaderColumns));
        }

        /// <summary>
        /// Restores the enrichment settings; each field is written only when its column holds a
        /// usable value, otherwise the entity's default stays.
        /// </summary>
        private void UpdateContentEnrcihmentProperties(T dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            var postProcessingMethod = ReadColumnValue(Columns.PostProcessingMethod, dbItem, dataReaderColumns);
            // The stored string is compared with the enum member's name, so a value equal to
            // NoPostProcessing.ToString() leaves PostProcessingMethod unchanged, just as an empty
            // one does.
            if (!string.IsNullOrEmpty(postProcessingMethod) && postProcessingMethod != PostProcessingMethod.NoPostProcessing.ToString())
            {
                dataObject.PostProcessingMethod = postProcessingMethod;                
            }

            // The pipeline URL is copied only when non-empty.
            var pipelineServiceUrl = ReadColumnValue(Columns.PipelineServiceUrl, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(pipelineServiceUrl))
            {
                dataObject.PipelineServiceUrl = pipelineServiceUrl;
            }

            // The output property definitions are applied only when the text deserializes to a
            // non-null array with at least one element, so an empty array in the database keeps
            // the entity's current definitions.
            var cewsOutputPropertiesJson = ReadColumnValue(Columns.CewsOutputProperties, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(cewsOutputPropertiesJson))
            {
                var cewsOutputProperties = DbHelper.DeserializeProperty<OutputPropertyDefinition[]>(ReadColumnValue(Columns.CewsOutputProperties, dbItem, dataReaderColumns));
                if (cewsOutputProperties != null && cewsOutputProperties.Count() != 0)
                {
                    dataObject.CewsOutputProperties = DbHelper.DeserializeProperty<OutputPropertyDefinition[]>(ReadColumnValue(Columns.CewsOutputProperties, dbItem, dataReaderColumns));
                }
            }
        }

        /// <summary>
        /// Each scriptable property is stored as a serialized ScriptableProperty; a null or empty
        /// column keeps the entity's existing value instead of clearing it.
        /// </summary>
        private void UpdateItemDefinitionProperties(T dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            var serializedScriptableItemAuthor = ReadColumnValue(Columns.ItemAuthor, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(serializedScriptableItemAuthor))
            {
                dataObject.ItemAuthor = DbHelper.DeserializeProperty<ScriptableProperty>(serializedScriptableItemAuthor);                
            }

            var serializedScriptableItemData = ReadColumnValue(Columns.ScriptableData, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(serializedScriptableItemData))
            {
                dataObject.ScriptableData = DbHelper.DeserializeProperty<ScriptableProperty>(serializedScriptableItemData);
            }

            var serializedScriptableItemExtension = ReadColumnValue(Columns.ItemExtension, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(serializedScriptableItemExtension))
            {
                dataObject.ItemExtension = DbHelper.DeserializeProperty<ScriptableProperty>(serializedScriptableItemExtension);
            }

            var serializedScriptableItemTitle = ReadColumnValue(Columns.ItemTitle, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(serializedScriptableItemTitle))
            {
                dataObject.ItemTitle = DbHelper.DeserializeProperty<ScriptableProperty>(serializedScriptableItemTitle);
            }

            var serializedScriptableItemUrl = ReadColumnValue(Columns.ItemUrl, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(serializedScriptableItemUrl))
            {
                dataObject.ItemUrl = DbHelper.DeserializeProperty<ScriptableProperty>(serializedScriptableItemUrl);
            }

            var serializedScriptableItemContainerUrl = ReadColumnValue(Columns.ItemContainerUrl, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(serializedScriptableItemContainerUrl))
            {
                dataObject.ItemContainerUrl = DbHelper.DeserializeProperty<ScriptableProperty>(serializedScriptableItemContainerUrl);
            }
        }

        /// <summary>
        /// Gets the by title.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <returns>Content Item</returns>
        public T GetByTitle(string title)
        {
            // The title is passed as a SQL parameter and is never concatenated into the filter
            // text.
            string filter = "WHERE Title = @title";

            // A null title is sent as an empty string, so it matches rows whose Title is empty
            // rather than comparing with NULL. FirstOrDefault yields null when no row matches, and
            // when several rows share the title only the first one returned is kept.
            return GetByFilter(filter, new SqlParameter("@title", (object)title ?? string.Empty)).FirstOrDefault();
        }

        /// <summary>
        /// Gets the by cache db used by id.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public IEnumerable<T> GetByCacheDbUsed(int id)
        {
            // Returns every content item whose cache database connection equals id; the sequence
            // is empty when none does.
            return GetByFilter("WHERE CacheDatabaseConnectionId = @cacheDatabaseConnectionId", new SqlParameter("@cacheDatabaseConnectionId", id));
        }

        /// <summary>
        /// Gets the by connection.
        /// </summary>
        /// <param name="connectionId">The connection identifier.</param>
        /// <returns></returns>
        public IEnumerable<T> GetByConnection(int connectionId)
        {
            // A parameterized filter on ConnectionId that yields the content items tied to one
            // connection.
            return GetByFilter("WHERE ConnectionId = @connectionId", new SqlParameter("@connectionId", connectionId));
        }

        /// <summary>
        /// Gets the bv filter.
        /// </summary>
        /// <param name="columns">The columns.</param>
        /// <returns></returns>
        public ICollection<T> GetContents(IEnumerable<string> columns)
        {
            // No filter is given, so this covers every row and reads only the named columns.
            return GetSelectedColumnsByFilter(columns);
        }

        public IEnumerable<T> GetByMasterContent(int id)
        {
            // Lists the items whose MasterContentId equals id; the parameter keeps the value out
            // of the SQL text.
            return GetByFilter("WHERE MasterContentId = @id", new SqlParameter("@id", id));
        }

        /// <summary>
        /// Builds an id-to-ModifiedAt map over all content items by reading only four columns
        /// instead of full rows.
        /// </summary>
        public Dictionary<int, DateTime> GetModifiedDates()
        {
            Dictionary<int, DateTime> addedDates = new Dictionary<int, DateTime>();
            // Type is selected alongside the id and timestamp because CreateDataObjectFromDbItem
            // looks up its mapper by that column.
            var contents = GetSelectedColumnsByFilter(new[] {
                CommonColumns.Id.Name,
                CommonColumns.ModifiedAt.Name,
                Columns.MasterContentId.Name,
                CommonColumns.Type.Name,
            });
            foreach (var item in contents)
            {
                // The cast always succeeds because T is constrained to ContentItem.
                ContentItem contentItem = (ContentItem)item;
                // Dictionary.Add throws ArgumentException if two items report the same Id.
                addedDates.Add(contentItem.Id, contentItem.ModifiedAt);
            }
            return addedDates;
        }

        /// <summary>
        /// Returns the items whose TargetIndex is one of the given names, reading only the
        /// requested columns.
        /// </summary>
        public IEnumerable<T> GetContentsByTargetIndex(IEnumerable<string> columns, IEnumerable<string> targetIndexes)
        {
            // A null or empty list returns an empty sequence without querying, which also avoids
            // an empty IN () clause that SQL Server rejects.
            if (targetIndexes != null && targetIndexes.Any())
            {
                // The list is materialized once, so the parameters and their names come from a
                // single enumeration.
                var indexes = targetIndexes.ToList();
                // One parameter is created per name, numbered by position; null names are sent as
                // DBNull, which an IN comparison never matches.
                var parameters = indexes.Select((index, i) => new SqlParameter("@index" + i, (object)index ?? DBNull.Value)).ToArray();
                // For the names "a" and "b" the filter reads WHERE TargetIndex in
                // (@index0,@index1), with @index0 set to "a" and @index1 set to "b".
                return GetSelectedColumnsByFilter(columns, $"WHERE TargetIndex in ({string.Join(",", parameters.Select(p => p.ParameterName))})", parameters);
            }
            else
                return Enumerable.Empty<T>();
        }
    }
}
