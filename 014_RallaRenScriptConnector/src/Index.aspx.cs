/*
 * Serves a diagnostic page for script connectors. Without a Name query value, it lists each
 * subdirectory of SubConnectors as a link back to this page that carries that name. With a Name,
 * it compiles that sub-connector through ScriptConnectorCompiler. It then shows success or
 * failure, each compiler error, and the generated source with error lines highlighted. Both paths
 * write their HTML into the content literal.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;

namespace RallaRen.ScriptConnector
{
	public partial class Index : Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			var queryString = HttpUtility.ParseQueryString(HttpContext.Current.Request.Url.Query);
			string? scriptConnectorName = queryString.Get("Name");
			// A Name that is present but empty still takes the compile path, where
			// EnsureSubConnector rejects it with an ArgumentException.
			if (scriptConnectorName == null)
				ShowSubConnectorLinks();
			else
				ShowScriptConnectorCompilationResult(scriptConnectorName);
		}

		private void ShowSubConnectorLinks()
		{
			string subConnectorsRootPath = HttpContext.Current.Server.MapPath("SubConnectors");

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Deployed Script Connectors:<br/><br/>");
			sb.AppendLine("<div style='margin-left:20px;'>");

			foreach (DirectoryInfo subConnectorDir in new DirectoryInfo(subConnectorsRootPath).GetDirectories())
			{
				// The name is URL-encoded in the link so that Page_Load reads it back intact
				// through ParseQueryString.
				sb.AppendLine("<a href=\"Index.aspx?Name=" + HttpUtility.UrlEncode(subConnectorDir.Name) + "\" style=\"text-decoration:none;color:rgb(51, 122, 183);\">" + subConnectorDir.Name + "</a><br/>");
			}

			sb.AppendLine("</div>");
			content.Text = sb.ToString();
		}

		private void ShowScriptConnectorCompilationResult(string scriptConnectorName)
		{
			// An invalid or nested name makes Compile throw ArgumentException from
			// EnsureSubConnector, so no page content is written.
			string subConnectorPath = HttpContext.Current.Server.MapPath(Path.Combine("SubConnectors", scriptConnectorName));
			ScriptConnectorCompilerResult compilerResult = ScriptConnectorCompiler.Compile(scriptConnectorName, subConnectorPath);

			StringBuilder sb = new StringBuilder();
			// Holds the distinct line numbers the compiler reported, used below to highlight lines
			// of the generated source.
			var errorLines = new List<int>();

			// The null-conditional makes a null Errors count as success; warnings alone do not fail.
			if (compilerResult.Errors?.HasErrors == true)
			{
				sb.AppendLine("Script connector compilation was <span style='color: red'>Unsuccessful</span>.<br/><br/>");
				sb.AppendLine("Compilation errors:<br/><br/>");
				sb.AppendLine("<div style='margin-left:20px;color:red;'>");
				foreach (CompilerError compilerError in compilerResult.Errors)
				{
					sb.AppendLine($"{HttpUtility.HtmlEncode(compilerError.ErrorText)} (Line: {compilerError.Line}, Column: {compilerError.Column})<br/>");
					if (!errorLines.Contains(compilerError.Line))
						errorLines.Add(compilerError.Line);
				}

				sb.AppendLine("</div>");
				sb.AppendLine("<br/>");
			}
			else
			{
				sb.AppendLine("Script connector compilation was <span style='color: green'>Successful</span>.<br/><br/>");
			}

			sb.AppendLine($"Generated source:");
			sb.AppendLine("<div style='background-color:#F0F0F0'>");
			sb.AppendLine(" <pre>");
			int lineNumber = 1;
			// Numbering starts at 1 to line up with CompilerError.Line. The '\r' left over from
			// splitting CRLF text on '\n' is trimmed before encoding.
			foreach (var line in compilerResult.SriptConnectorSource.Split('\n'))
			{
				if (errorLines.Contains(lineNumber))
					sb.AppendLine($"<span style='background-color:#FFC0C0'>{HttpUtility.HtmlEncode(line.Trim('\r'))}</span>");
				else
					sb.AppendLine($"<span>{HttpUtility.HtmlEncode(line.Trim('\r'))}</span>");
				++lineNumber;
			}

			sb.AppendLine(" </pre>");
			sb.AppendLine("</div>");

			content.Text = sb.ToString();
		}
	}
}
