/*
 * Exception that a failed sub-connector compile throws; its message points readers to the given
 * URL for details.
 */
using System;

namespace RallaRen.ScriptConnector
{
	public class ScriptConnectorCompilationException : ApplicationException
	{
		public ScriptConnectorCompilationException(string scriptConnectorUrl) 
			: base(@$"Script connector compilation failed. Please navigate to '{scriptConnectorUrl}' for more details.")
		{
		}
	}
}
