namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Content type returned by IContentService.GetContentTypes
    /// </summary>
    public class ContentType
    {
        /// <summary>
        /// Internal, so only this assembly builds these values; outside callers receive them from
        /// the content service.
        /// </summary>
        internal ContentType(string id, string name, string editPageUrl)
        {
            Id = id;
            Name = name;
            EditPageUrl = editPageUrl;
        }

        /// <summary>
        /// Id of the content type in the share point.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Name of the content type in the share point.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Partial relative URL of the edit page of the content type.
        /// </summary>
        public string EditPageUrl { get; private set; }
    }
}
