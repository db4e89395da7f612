namespace DorbeRex.Search.DataAccess.Index
{
    /// <summary>
    /// A stored setting as the settings pages list it (PowerTools' connection and content settings).
    /// </summary>
    public class Setting
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Comment { get; set; }
    }
}
