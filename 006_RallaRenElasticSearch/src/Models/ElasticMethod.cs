/*
 * HTTP verbs passed to DoWebRequest to choose the request method.
 */
namespace RallaRen.Elasticsearch.Models
{

    public enum ElasticMethod
    {
        GET,
        PUT,
        POST,
        DELETE,
        HEAD
    }
}
