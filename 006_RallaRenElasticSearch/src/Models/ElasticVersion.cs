/*
 * Elasticsearch versions the library tells apart; ElasticCache stores one of these for each server
 * address.
 */
namespace RallaRen.Elasticsearch.Models
{
    public enum ElasticVersion
    {
        Auto,
        V5,
        V7
    }
}
