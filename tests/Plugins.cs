using DorbeRex.Search.Common.Admin;
using Xunit.Abstractions;
using Xunit.Sdk;

/// <summary>
/// The targets load from the install's Plugins folder, as in the programs, though some tests derive
/// from them: this test framework (named by the project's TestFramework attribute) attaches the plug-in
/// resolver before xunit first reflects over those classes, since Mono remembers a reference it once
/// failed to load. Linked into the target tests.
/// </summary>
public class Plugins : XunitTestFramework
{
	public Plugins(IMessageSink messageSink) : base(messageSink)
	{
		Logging.Configure();
		PluginAssemblyResolver.Initialize();
	}
}
