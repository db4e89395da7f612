/*
 * Reads and deletes principal rows of the SIDMapping table through the queryable base class, which
 * runs SQL built from a WHERE or JOIN fragment plus SqlParameters. Each lookup method only builds
 * its fragment and parameters and passes them to GetByFilter or DeleteByFilter. Rows read that way
 * come back through UpdateDataObjectFromDatabaseItem. The nested Entity Framework map describes
 * the same table's columns for the model the base class obtains through CreateEntityMapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.Filtering;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal partial class DbAdPrincipalService : DbQueryableDalServiceBase<AdPrincipalItem>, IAdPrincipalService
    {
        /// <summary>
        /// The table name handed to the base class is the same one the mapping and the join in
        /// GetByConnectionIdsAndSIDs refer to.
        /// </summary>
        public DbAdPrincipalService(string connectionString)
           : base(connectionString, "SIDMapping")
        {
        }

        public override AdPrincipalItem Create()
        {
            return new AdPrincipalItem();
        }

        public AdPrincipalItem GetByName(string name)
        {
            string filter = "WHERE Name = @name";
            // A null name is sent as an empty string rather than as a missing value, and
            // FirstOrDefault yields null when no row matches.
            return GetByFilter(filter, new SqlParameter("@name", (object)name ?? string.Empty))
                .FirstOrDefault();
        }

        public ICollection<AdPrincipalItem> GetGroupsByFilter(string filter)
        {
            // The caller's fragment is passed on unchanged, so it must be a complete WHERE or JOIN
            // clause for the SIDMapping query.
            return GetByFilter(filter);
        }

        public ICollection<AdPrincipalItem> GetByConnectionId(int connectionId, int skip = 0, int rowLimit = 4000)
        {
            // OFFSET/FETCH is only valid after ORDER BY, and ordering by Id keeps pages stable:
            // with skip 4000 and rowLimit 4000 the rows ranked 4001 to 8000 by Id come back.
            return GetByFilter(
                "WHERE ConnectionId = @connectionId ORDER BY Id OFFSET @skip ROWS FETCH NEXT @rowLimit ROWS ONLY",
            [
                new SqlParameter("@connectionId", connectionId),
                new SqlParameter("@skip", skip),
                new SqlParameter("@rowLimit", rowLimit),
            ]);
        }

        public ICollection<AdPrincipalItem> GetByConnectionIdsAndSIDs(IEnumerable<int> connectionIds, IEnumerable<string> sids)
        {
            var (connectionIdsPlaceholder, connectionIdParameters) = connectionIds.ToSqlParameters();
            var (sidsPlaceholder, sidParameters) = sids.ToSqlParameters();

            // The inner join keeps only principals that also have a row in SIDMappingLevels. The
            // placeholder lists from ToSqlParameters are joined with commas, and both parameter
            // sets are passed together so every placeholder is bound.
            string filter = $"INNER JOIN SIDMappingLevels WITH (NOLOCK) ON SIDMapping.ID = SIDMappingLevels.ID WHERE ConnectionId IN ({string.Join(",", connectionIdsPlaceholder)}) AND SID IN ({string.Join(",", sidsPlaceholder)})";
            return GetByFilter(filter, connectionIdParameters.Concat(sidParameters));
        }

        public int DeleteByConnectionId(int connectionId)
        {
            return DeleteByFilter("WHERE ConnectionId = @connectionId", new SqlParameter("@connectionId", connectionId));
        }

        protected override IEntityTypeConfiguration<AdPrincipalItem> CreateEntityMapping()
        {
            return new AdPrincipalMappingsMap();
        }

        public ICollection<AdPrincipalItem> GetPrincipalsByFilter(string filter)
        {
            return GetByFilter(filter);
        }

        /// <summary>
        /// Create data object from database item
        /// </summary>
        protected override void UpdateDataObjectFromDatabaseItem(AdPrincipalItem dataObject, SqlDataReader dbItem)
        {
            // Only these four columns are read here, so ConnectionId, LastUpdateTime and the
            // levels string stay at their defaults on objects built this way. Convert.ToString
            // turns a database null into an empty string, while Convert.ToInt32 throws on a null
            // id.
            dataObject.Id = Convert.ToInt32(dbItem["id"]);
            dataObject.Sid = Convert.ToString(dbItem["sid"]);
            dataObject.PrincipalType = Convert.ToString(dbItem["type"]);
            dataObject.AclToken = Convert.ToString(dbItem["sidtoken"]);
        }

        private class AdPrincipalMappingsMap : IEntityTypeConfiguration<AdPrincipalItem>
        {
            public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AdPrincipalItem> builder)
            {
                builder.ToTable("SIDMapping");
                builder.HasKey(x => x.Id);
                builder.Property(x => x.Id).HasColumnName("id");
                builder.Property(x => x.ConnectionId).HasColumnName("connectionid");
                builder.Property(x => x.Sid).HasColumnName("sid");
                builder.Property(x => x.PrincipalType).HasColumnName("type");
                builder.Property(x => x.AclToken).HasColumnName("sidtoken");
                builder.Property(x => x.LastUpdateTime).HasColumnName("lastUpdated");
                builder.Property(x => x.UsedInLevelsString).HasColumnName("levels");

                // Ignored properties have no column, so Entity Framework does not expect them in
                // the SIDMapping table.
                builder.Ignore(x => x.UsedInLevels);
                builder.Ignore(x => x.NullableId);
                builder.Ignore(x => x.Name);
            }
        }
    }
}
