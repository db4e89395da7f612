using DorbeRex.Search.Service.Interfaces.V4;
using System.CodeDom.Compiler;

namespace RallaRen.ScriptConnector
{
	/// <summary>
	/// Outcome of one compile. ScriptConnector is set only when Errors holds no errors (warnings allowed).
	/// </summary>
	public class ScriptConnectorCompilerResult
	{
		public ConnectorBase? ScriptConnector { get; set; }

		public string SriptConnectorSource { get; set; }

		public CompilerErrorCollection Errors { get; set; }
	}
}
