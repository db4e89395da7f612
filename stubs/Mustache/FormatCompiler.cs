// Stand-in for mustache-sharp's FormatCompiler and HtmlFormatCompiler (the package is not served):
// Compile(format) as RallaRen.Search.JobFramework calls it; HtmlFormatCompiler's generator
// HTML-encodes the values. mustache-sharp's block tags ({{#each X}}, {{#with X}},
// {{#if X}} ... {{#else}} ... {{/if}}, {{this}}, {{#! comment}}) are rewritten into plain
// Mustache sections for Stubble.Core, which the Generator hands the rendering on to.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Mustache
{
    public class FormatCompiler
    {
        private readonly bool htmlEncode;

        public FormatCompiler() : this(false)
        {
        }

        protected FormatCompiler(bool htmlEncode)
        {
            this.htmlEncode = htmlEncode;
        }

        private static readonly Regex Tag = new Regex(@"{{\s*(?<tag>[#/]?)\s*(?<name>[^\s}]*)\s*(?<arg>[^}]*?)\s*}}", RegexOptions.Compiled);

        public Generator Compile(string format)
        {
            if (format == null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            var open = new Stack<string>();
            var result = new StringBuilder();
            int last = 0;
            foreach (Match match in Tag.Matches(format))
            {
                result.Append(format, last, match.Index - last);
                last = match.Index + match.Length;
                string tag = match.Groups["tag"].Value;
                string name = match.Groups["name"].Value;
                string arg = match.Groups["arg"].Value;

                if (tag == "#" && name.StartsWith("!", StringComparison.Ordinal))
                {
                    continue;
                }
                if (tag == "#" && (name == "each" || name == "with" || name == "if"))
                {
                    string section = Path(arg);
                    open.Push(section);
                    result.Append("{{#").Append(section).Append("}}");
                }
                else if (tag == "#" && name == "else")
                {
                    string section = open.Count > 0 ? open.Peek() : throw new FormatException("{{#else}} outside of an {{#if}} block.");
                    result.Append("{{/").Append(section).Append("}}{{^").Append(section).Append("}}");
                }
                else if (tag == "/" && (name == "each" || name == "with" || name == "if"))
                {
                    string section = open.Count > 0 ? open.Pop() : throw new FormatException("{{/" + name + "}} without an opening tag.");
                    result.Append("{{/").Append(section).Append("}}");
                }
                else if (tag == "" && name == "this")
                {
                    result.Append("{{.}}");
                }
                else
                {
                    result.Append(match.Value);
                }
            }
            result.Append(format, last, format.Length - last);

            if (open.Count > 0)
            {
                throw new FormatException("The block {{#" + open.Peek() + "}} is not closed.");
            }
            return new Generator(result.ToString(), htmlEncode);
        }

        private static string Path(string argument)
        {
            return argument == "this" ? "." : argument;
        }
    }

    public sealed class HtmlFormatCompiler : FormatCompiler
    {
        public HtmlFormatCompiler() : base(true)
        {
        }
    }
}
