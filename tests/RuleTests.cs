/*
 * Tests the rules of the register objects directly, without running an exchanger. These are the
 * mandatory fields for a new or an existing adviser, the mapping of a booking's learning type and
 * content to the register's enum codes, and the form of register ids.
 */
using System;
using System.Data;
using System.Linq;
using PrilaVia.Objects;
using PrilaVia.Parameter;
using Veldabex.BizObjects;
using Xunit;

namespace PrilaVia.Tests
{
    public class RuleTests : PlatformTest
    {
        [Fact]
        public void NewUsersNeedPhoneSalutationAndAValidMailWhenNotifiedExistingOnesARegisterId()
        {
            string missing;
            // Passing true checks user 2 as a new user and it passes; passing false checks it as
            // an existing user, and the empty register id fails it.
            Assert.True(Adviser(2).checkMandatoryFields(true, out missing));
            Assert.False(Adviser(2).checkMandatoryFields(false, out missing));
            Assert.Contains("gutberatenId is empty", missing);

            // User 6 fails on a missing phone and salutation, but mail notification isn't flagged
            // until its address is made invalid below.
            Assert.False(Adviser(6).checkMandatoryFields(true, out missing));
            Assert.Contains("Authentification Phone for this User (6 - Fuchs Eva) is empty!", missing);
            Assert.Contains("Anrede not set correctly", missing);
            Assert.DoesNotContain("Mailnotification", missing);
            User(6)["EMail"] = "eva.fuchs";
            Adviser(6).checkMandatoryFields(true, out missing);
            Assert.Contains("Mailnotification selected for this User (6 - Fuchs Eva) and Email is empty!", missing);
        }

        [Fact]
        public void BookingsMapLearningTypeAndContentToTheRegistersCodes()
        {
            // With content Insurance4 the report maps to Item005, while the booking's own
            // LearningContent text for that value comes out empty.
            Score("5c000000-0000-4000-8000-000000000002")["LearningContent"] = "Insurance4";
            DataRow row = BOCreditPoints.GDV.GetGdvScores(Mandator, new Guid("e0000000-0000-4000-8000-000000000005"), false, 0).Rows.Cast<DataRow>()
                .Single(r => r.Field<int>("user_id") == 4);
            GdVUserCreditPoint booking = new GdVUserCreditPoint(row);
            booking.LoadContactData(Mandator);
            BzMeldungEingabewert report = new BzMeldungEingabewert();
            string message;

            Assert.True(report.FillData(booking, out message));
            Assert.Equal(eLernArt.Item004, report.LernArt);
            Assert.Equal(eLernInhalt.Item005, report.LernInhalt);
            Assert.Equal("Gesteuertes E-Learning", booking.LearningType(Mandator));
            Assert.Equal(string.Empty, booking.LearningContent(Mandator));
        }

        [Fact]
        public void RegisterIdsHaveThreeDigitGroupsOfEightSixAndTwo()
        {
            // A valid id has groups of eight, six and two digits joined by hyphens. A seven-digit
            // first group, a letter, or a missing hyphen each make it invalid.
            Assert.True(GdVUser.IsValidAgentId("10000001-000001-01"));
            Assert.False(GdVUser.IsValidAgentId("1000001-000001-01"));
            Assert.False(GdVUser.IsValidAgentId("1000000A-000001-01"));
            Assert.False(GdVUser.IsValidAgentId("10000001000001-01"));
        }
    }
}
