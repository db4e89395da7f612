// Stand-in for mustache-sharp's Generator (the package is not served): Render(source) as
// RallaRen.Search.JobFramework calls it, handed on to Stubble.Core. Values are written as they
// are from a FormatCompiler, HTML-encoded from an HtmlFormatCompiler, as in mustache-sharp.
using System.Net;
using Stubble.Core;
using Stubble.Core.Builders;

namespace Mustache
{
    public sealed class Generator
    {
        private static readonly StubbleVisitorRenderer Renderer =
            new StubbleBuilder().Configure(settings => settings.SetEncodingFunction(value => value)).Build();

        private static readonly StubbleVisitorRenderer HtmlRenderer =
            new StubbleBuilder().Configure(settings => settings.SetEncodingFunction(WebUtility.HtmlEncode)).Build();

        private readonly string template;
        private readonly bool htmlEncode;

        internal Generator(string template, bool htmlEncode)
        {
            this.template = template;
            this.htmlEncode = htmlEncode;
        }

        public string Render(object source)
        {
            return (htmlEncode ? HtmlRenderer : Renderer).Render(template, source);
        }
    }
}
