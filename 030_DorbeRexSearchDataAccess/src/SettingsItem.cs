/*
 * Holds one named setting with a title and multiline value as plain properties on ItemBase.
 */
namespace DorbeRex.Search.DataAccess
{
	public class SettingsItem : ItemBase
	{
		public SettingsItem()
			: base()
		{
		}

		public string Setting { get; set; }
		public string Title { get; set; }
		public string MultilineValue { get; set; }
	}
}
