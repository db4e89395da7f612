using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;

namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// use to redirect users to service error page!!
    /// </summary>
    [
    ToolboxData("<{0}:RedirControl runat=server></{0}:RedirControl>"),
    DefaultProperty("Path"),
    ]
    public class RedirControl : System.Web.UI.WebControls.WebControl
    {
        [Bindable(true),
        Category("Settings"),
        DefaultValue("/pages/default.aspx"), //if not specified!
        Localizable(true)]
        public string Path
        {
            get
            {
                // ViewState keeps the value across postbacks; an unset path reads as the default
                // page.
                string s = (string)ViewState["Path"];
                return ((s == null) ? "/pages/default.aspx" : s);
            }
            set { ViewState["Path"] = value; }
        }

        /// <summary>
        /// Redirects as soon as the control loads, so the rest of the page never renders.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            //here do redirect!
            this.Page.Response.Redirect(Path);
            // End stops the response, so base.OnLoad runs only if End does not.
            this.Page.Response.End();
            
            //if we missed the upper two, then continue normal processing!
            base.OnLoad(e);
        }
        
        /// <summary>
        /// Renders nothing, because the control exists only to redirect.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter output)
        {
        }
    }
}
