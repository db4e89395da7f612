/*
 * String names for the contexts the framework code runs in; DocumentService's value is
 * "DocService", not its member name.
 */
namespace DorbeRex.Toolkit.Common {
    public static class FrameworkExecutionContext {
            public const string BCS = "BCS";
            public const string Crawler = "Crawler";
            public const string DocLoader = "DocLoader";
            public const string Target = "Target";
            public const string DocumentService = "DocService";
            public const string TestBench = "TestBench";
        }

}
