/*
 * Reads and writes the type-specific JSON of SQL content sources. DeserializeTypeSpecificData
 * casts the entity from CreateEmptyEntity, parses the text into a new SqlContentItem and copies 27
 * fields over one by one. SerializeTypeSpecificData does not write the whole item. It builds an
 * anonymous object of fourteen chosen members, so only those are stored by this mapper. Fields
 * that are copied on read but missing from that object, such as ItemUrl or TargetIndex, are not
 * written by this method.
 */
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
  internal class SqlContentMapper : IMapper<ContentItem>
  {
    public ContentItem CreateEmptyEntity()
    {
      return new SqlContentItem();
    }

    public void DeserializeTypeSpecificData(string typeSpecificData, ContentItem baseDataObject)
    {
      // The cast expects the SqlContentItem from CreateEmptyEntity; other ContentItem subtypes
      // throw InvalidCastException.
      SqlContentItem sqlContentItem = (SqlContentItem) baseDataObject;
      SqlContentItem deserializedItem = DbHelper.DeserializeProperty<SqlContentItem>(typeSpecificData);

      // To store and restore a new SqlContentItem field, add it both to this list of copies and to
      // the anonymous object in SerializeTypeSpecificData.
      sqlContentItem.ItemEnumerationSQL = deserializedItem.ItemEnumerationSQL;
      sqlContentItem.ItemEnumerationSQLColumns = deserializedItem.ItemEnumerationSQLColumns;
      sqlContentItem.ItemSQL = deserializedItem.ItemSQL;
      sqlContentItem.ItemSQLColumns = deserializedItem.ItemSQLColumns;
      sqlContentItem.DenyGroupAccessSQL = deserializedItem.DenyGroupAccessSQL;
      sqlContentItem.DenyUserAccessSQL = deserializedItem.DenyUserAccessSQL;
      sqlContentItem.GrantGroupAccessSQL = deserializedItem.GrantGroupAccessSQL;
      sqlContentItem.GrantUserAccessSQL = deserializedItem.GrantUserAccessSQL;
      sqlContentItem.ItemExtension = deserializedItem.ItemExtension;
      sqlContentItem.ScriptableData = deserializedItem.ScriptableData;
      sqlContentItem.ItemUrl = deserializedItem.ItemUrl;
      sqlContentItem.ItemTitle = deserializedItem.ItemTitle;
      sqlContentItem.ItemAuthor = deserializedItem.ItemAuthor;
      sqlContentItem.UnstructuredDataOption = deserializedItem.UnstructuredDataOption;
      sqlContentItem.SecurityAclScript = deserializedItem.SecurityAclScript;
      sqlContentItem.IsPublicIndicator = deserializedItem.IsPublicIndicator;
      sqlContentItem.AlternateDataReplacement = deserializedItem.AlternateDataReplacement;
      sqlContentItem.AdditionalChangesQuery = deserializedItem.AdditionalChangesQuery;
      sqlContentItem.MetadataGenerationQuery = deserializedItem.MetadataGenerationQuery;
      sqlContentItem.MetadataGenerationScript = deserializedItem.MetadataGenerationScript;
      sqlContentItem.FilterScript = deserializedItem.FilterScript;
      sqlContentItem.ExtraScript = deserializedItem.ExtraScript;
      sqlContentItem.TargetIndex = deserializedItem.TargetIndex;
      sqlContentItem.PostProcessingMethod = deserializedItem.PostProcessingMethod;
      sqlContentItem.PipelineServiceUrl = deserializedItem.PipelineServiceUrl;
      sqlContentItem.CewsOutputProperties = deserializedItem.CewsOutputProperties;
      sqlContentItem.PipelineServiceAuthInfo = deserializedItem.PipelineServiceAuthInfo;
    }

    public string SerializeTypeSpecificData(ContentItem dataObject)
    {
      // Same cast rule as on read: only a SqlContentItem is accepted.
      SqlContentItem contentItem = (SqlContentItem)dataObject;
      // The anonymous object takes each member name from the property it reads, so the written
      // names match the SqlContentItem properties. PipelineServiceAuthInfo is read through
      // dataObject, the same instance typed as the base ContentItem.
      return DbHelper.SerializeProperty(new
      {
        contentItem.ItemEnumerationSQL,
        contentItem.ItemSQL,
        contentItem.GrantUserAccessSQL,
        contentItem.DenyUserAccessSQL,
        contentItem.GrantGroupAccessSQL,
        contentItem.DenyGroupAccessSQL,
        contentItem.ItemSQLColumns,
        contentItem.ItemEnumerationSQLColumns,
        contentItem.AlternateDataReplacement,
        contentItem.AdditionalChangesQuery,
        contentItem.MetadataGenerationQuery,
        contentItem.MetadataGenerationScript,
        contentItem.IsPublicIndicator,
        dataObject.PipelineServiceAuthInfo
      });
    }
  }
}
