using System;
using System.CodeDom.Compiler;
using System.Linq;
using RallaRen.Scripting;
using Xunit;

namespace Foundation.Tests
{
    public interface IGreeter { string Greet(string name); }

    public class ScriptingTests
    {
        const string Source = @"public class Greeter : Foundation.Tests.IGreeter { public string Greet(string name) { return ""Hello "" + name; } }";

        [Fact]
        public void CompiledScriptIsCreatedByInterfaceName()
        {
            CompilerResults results = Scripting.CompileScript(Source, typeof(IGreeter).Assembly.Location, Scripting.Languages.CSharp);

            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
            var greeter = (IGreeter)Scripting.FindInterface(results.CompiledAssembly, "igreeter");
            Assert.Equal("Hello Ann", greeter.Greet("Ann"));
            Assert.Null(Scripting.FindInterface(results.CompiledAssembly, "IDisposable"));
        }

        [Fact]
        public void CompileErrorsAreReportedWithTheirLine()
        {
            CompilerResults results = Scripting.CompileScript("public class Broken {\n int x = ; }", new string[0], new Microsoft.CSharp.CSharpCodeProvider());

            Assert.True(results.Errors.HasErrors);
            Assert.Equal(2, results.Errors.Cast<CompilerError>().First(e => !e.IsWarning).Line);
        }
    }
}
