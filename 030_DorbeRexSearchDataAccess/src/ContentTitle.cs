namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Dto returned by IContentService.GetContentTitles
    /// </summary>
    public class ContentTitle
    {
        /// <summary>
        /// Content Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Content title
        /// </summary>
        public string Title { get; set; }
    }
}
