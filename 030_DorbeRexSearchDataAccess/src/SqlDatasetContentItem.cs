using System.ComponentModel.DataAnnotations.Schema;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Not mapped to a table.
    /// </summary>
    [NotMapped]
    public class SqlDatasetContentItem : DsContentItem
    {
        /// <summary>
        /// The constructor sets the type label, overriding the base default.
        /// </summary>
        public SqlDatasetContentItem()
        {            
            Type = "Sql Dataset";
        }

        /// <summary>
        /// stores the value of custom query
        /// </summary>
        public string SqlQuery { get; set; }

        /// <summary>
        /// where clause
        /// </summary>
        public string FilterClause { get; set; }

    }
}
