/*
 * Checks that ExchangeFactory.CreateExporter returns the exchanger class configured for each code
 * key, with both new-user keys sharing GdvUsersNew. It also checks that an unknown key, or a key
 * whose creation fails, throws a plain Exception.
 */
using System;
using Xunit;

namespace PrilaVia.Tests
{
    public class FactoryTests : PlatformTest
    {
        [Fact]
        public void CreateExporterGivesTheExchangerOfTheConfiguredLogic()
        {
            Assert.IsType<GdvUsersNew>(Create("GDVUSERSINITIAL"));
            Assert.IsType<GdvUsersNew>(Create("GDVJOBUSERSNEW"));
            Assert.IsType<GdvUsersChanged>(Create("GDVUSERSCHANGED"));
            Assert.IsType<GdvCreditPointsNew>(Create("GDVCREDITPOINTS"));
            Assert.IsType<GdvCreditPointsCancelation>(Create("GDVCREDITPOINTCANCELATION"));
            Assert.IsType<GdvCreditPointsImport>(Create("GDVCREDITPOINTSIMPORT"));
            Assert.Contains("No Valid CodeKey", Assert.Throws<Exception>(() => Create("UNKNOWN")).Message);
            Assert.Throws<Exception>(() => Create("GDVEXCEPTION"));
        }
    }
}
