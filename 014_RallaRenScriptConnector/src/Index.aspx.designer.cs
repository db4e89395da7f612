namespace RallaRen.ScriptConnector
{
	public partial class Index
	{
		protected global::System.Web.UI.HtmlControls.HtmlForm form1;

		protected global::System.Web.UI.WebControls.Literal content;
	}
}
