// Stand-in for Owin's IAppBuilder (the Owin package is not served): the application builder an
// OWIN startup class's Configuration(IAppBuilder) receives. RallaRen.CrawlService's Startup calls
// none of its members, so it has none.
namespace Owin
{
    public interface IAppBuilder
    {
    }

    /// <summary>The builder OwinHttpModule hands to the startup class.</summary>
    public class AppBuilder : IAppBuilder
    {
    }
}
