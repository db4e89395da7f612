/*
 * Lists the field mapping kinds, from String through Unknown, as a plain enum.
 */
using RallaRen.Elasticsearch.Models;
using System;

namespace RallaRen.ElasticSearch.Indexing.Managers
{
    public enum MappingType { String, Numeric, Date, Boolean, Attachment, Table, Unknown };
}
