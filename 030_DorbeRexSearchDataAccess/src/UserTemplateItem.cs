/*
 * Holds a template code, its XML and a packaged flag as plain properties on ItemBase.
 */
namespace DorbeRex.Search.DataAccess
{
	public class UserTemplateItem : ItemBase
	{
		public UserTemplateItem()
			: base()
		{
		}

		public bool Packaged { get; set; }
		public string TemplateCode { get; set; }
		public string TemplateXML { get; set; }
	}
}
