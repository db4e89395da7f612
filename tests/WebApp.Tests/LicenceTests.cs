using System;
using DorbeRex.Search.DataAccess;
using Moq;
using RallaRen.Search.WebApp.LegacyApi;
using Xunit;

namespace WebApp.Tests
{
    public class LicenceTests
    {
        static LicenceTests() => Logging.Configure();

        [Fact]
        public void UserNativeGroupsRefusesWithoutALicence()
        {
            // The site builds the service over the configuration database's directory; here it is
            // given a data service with no stored settings and no directory.
            var service = new UserNativeGroups(new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock }.Object, null);

            var refusal = Assert.Throws<ApplicationException>(() => service.GetUserSecurityRestictions(new[] { "alice" }, 1));
            Assert.Contains("license expired or is invalid", refusal.Message);
            Assert.Throws<ApplicationException>(() => service.GetGroupsExpandedAuto(new System.Collections.Generic.List<string> { "alice" }, false, false));
        }
    }
}
