namespace DorbeRex.Search.Common.DynamicUi
{
    /// <summary>
    /// A setting a job asks for on its definition screen; the concrete kinds add their default value.
    /// </summary>
    public abstract class CustomParameter
    {
        public string Id { get; set; }

        public string Prompt { get; set; }

        public string Description { get; set; }

        public bool Required { get; set; }
    }
}
