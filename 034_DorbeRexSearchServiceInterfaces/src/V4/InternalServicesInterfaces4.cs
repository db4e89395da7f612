namespace DorbeRex.Search.Service.Interfaces.V4
{
    /// <summary>
    /// The custom param categories enumeration.
    /// </summary>
    public enum CustomParamCategory
    {
        /// <summary>
        /// Values are set explicitly and are not in declaration order. ConnectionDataStore (5) and
        /// ConnectionSecurity (6) come after ContentAdvanced (4). Keep the existing numbers when
        /// adding a category.
        /// </summary>
        ConnectionInfo = 0,
        ConnectionDataStore = 5,
        ConnectionSecurity = 6,
        ContentItem = 1,
        ContentFilter = 2,
        ContentSecurity = 3,
        /// <summary>
        /// ContentAdvanced are less common custom params that are generally only configured by technical experts.
        /// </summary>
        ContentAdvanced = 4,
        // The names the admin site and the data access layer write and read keys under
        // ("Parameters-TextBox-1"). Names of one value render as one name, so keys written under
        // one and read under the other meet.
        Parameters = ConnectionInfo,
        Mailbox = 7,
        CalsavelBilling = Mailbox,
        Repository = 8,
        ConnectorParam = 9,
        Content = 10,
        Filter = Content,
        CustomFunction = 11
    }

    /// <summary>
    /// DataStoreTypeFilterEnum
    /// Describes the valid options for configuring DataStoreTypeFilter.
    /// </summary>
    public enum DataStoreTypeFilterEnum
    {
        /// <summary>
        /// IncludeAll is 0, so a filter left at its default includes every type.
        /// </summary>
        IncludeAll,
        IncludeOnly,
        ExcludeOnly
    }
}
