/*
 * Content security modes property and winacl, with values 0 and 1.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum ContentSecurityMode
    {
        property = 0,
        winacl = 1
    }
}
