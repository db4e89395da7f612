namespace RallaRen.KendraIndexCommon.Model
{
    /// <summary>
    /// Kendra's document attribute value types (the names the service uses).
    /// </summary>
    public enum MetaDataType
    {
        STRING_VALUE,
        STRING_LIST_VALUE,
        LONG_VALUE,
        DATE_VALUE
    }

    public enum ACLAcess
    {
        ALLOW,
        DENY
    }

    /// <summary>
    /// The kind of principal an ACL entry names; entries of the user-or-group store go to Kendra as
    /// group principals.
    /// </summary>
    public enum ACLType
    {
        USER_OR_GROUP_STORE
    }

    /// <summary>
    /// The ranking order of a field's relevance.
    /// </summary>
    public enum RelevanceOrder
    {
    }
}

namespace RallaRen.KendraIndexCommon
{
    /// <summary>
    /// What a queued document does when posted: put (add or update) or delete.
    /// </summary>
    public enum KendraAction
    {
        Update,
        Delete
    }
}
