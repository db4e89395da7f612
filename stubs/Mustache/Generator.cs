// Stand-in for mustache-sharp's Generator (the package is not served): Render(source) as
// RallaRen.Search.JobFramework calls it, handed on to Stubble.Core. Values are written as they
// are, without HTML encoding, as mustache-sharp's FormatCompiler does.
using Stubble.Core;
using Stubble.Core.Builders;

namespace Mustache
{
    public sealed class Generator
    {
        private static readonly StubbleVisitorRenderer Renderer =
            new StubbleBuilder().Configure(settings => settings.SetEncodingFunction(value => value)).Build();

        private readonly string template;

        internal Generator(string template)
        {
            this.template = template;
        }

        public string Render(object source)
        {
            return Renderer.Render(template, source);
        }
    }
}
