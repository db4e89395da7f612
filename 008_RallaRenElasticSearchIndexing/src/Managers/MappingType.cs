using RallaRen.Elasticsearch.Models;
using System;

namespace RallaRen.ElasticSearch.Indexing.Managers
{
    /// <summary>
    /// Kinds of field mapping; Text, Integer, DateTime and Complex are the names the object builder
    /// uses for String, Numeric, Date and Table.
    /// </summary>
    public enum MappingType { String, Numeric, Date, Boolean, Attachment, Table, Unknown, Text = String, Integer = Numeric, DateTime = Date, Complex = Table };
}
