/*
 * Plain copy of the user fields that GetUsersImpl selects from Graph, one property per name in its
 * select list; AccountEnabled stays nullable like the Graph field it copies.
 */
namespace RallaRen.Connectors.AzureBlob.Business.Graph
{
    public class GraphUser
    {
        public bool? AccountEnabled { get; set; }
        public string DisplayName { get; set; }
        public string EmployeeId { get; set; }
        public string Id { get; set; }
        public string GivenName { get; set; }
        public string Mail { get; set; }

        public string OnPremisesDistinguishedName { get; set; }
        public string OnPremisesDomainName { get; set; }
        public string OnPremisesSecurityIdentifier { get; set; }
        public string OnPremisesUserPrincipalName { get; set; }
        public string Surname { get; set; }
        public string UserPrincipalName { get; set; }
    }
}
