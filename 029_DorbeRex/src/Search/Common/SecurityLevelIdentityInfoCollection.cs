/*
 * Pairs an integer Level with a collection of security identities.
 */
namespace DorbeRex.Search.Common
{
	public class SecurityLevelIdentityInfoCollection
	{
		public int Level;
		public SecurityIdentityInfoCollection IdentityCollection;

	}
}
