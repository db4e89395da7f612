/*
 * Each method takes a relative URL, POST and PUT also take a request body, and each returns a
 * string rather than a task.
 */
namespace RallaRen.Elasticsearch.Interfaces
{
    public interface IWebClient
    {
        string GetStringAsync(string relativeUrl);
        string PostAsync(string relativeUrl, string requestBody);
        string PutAsync(string relativeUrl, string requestBody);
        string DeleteAsync(string relativeUrl);
        string SendAsync(string relativeUrl);
    }
}
