/*
 * Boolean operator choices; unlike the neighbouring enums, it declares no DataMember names.
 */
namespace RallaRen.Elasticsearch.Models
{
    public enum Operator
    {
        OR,
        AND
    }
}
