/*
 * Renders a Mustache template with an object's members through the HTML format compiler, parsing
 * the template again on every call; FormatResultsHtml is the one-call shortcut that
 * TemplateEmailSender uses.
 */
using Mustache;

namespace RallaRen.Search.JobFramework
{
    public class MustacheCompiler
    {
        public string Compile(string template, object data)
        {
            HtmlFormatCompiler compiler = new HtmlFormatCompiler();
            Generator generator = compiler.Compile(template);

            string result = generator.Render(data);

            return result;
        }

        public static string FormatResultsHtml<T>(T notificationInformation, string template)
        {
            MustacheCompiler compiler = new MustacheCompiler();

            string results = compiler.Compile(template, notificationInformation);

            return results;
        }
    }
}
