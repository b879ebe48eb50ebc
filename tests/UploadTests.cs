/*
 * Feeds feedback CSVs to exchangers through PlatformTest.Upload and checks what they write back
 * into the platform. That covers register ids on users, register booking ids and account starts on
 * bookings, and new bookings taken from the register's booking export. Upload returns false with a
 * message when a file is refused or only partly handled. Each run stores the uploaded text as its
 * data file and its notes as its protocol file, which Stored reads back. A bad row fails only
 * itself, and the rows after it are still handled.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Veldabex.Core;
using Xunit;

namespace PrilaVia.Tests
{
    public class UploadTests : PlatformTest
    {
        [Fact]
        public void UserFeedbackStoresTheRegisterIdsOnTheUsers()
        {
            string message;
            // The internal person id 2 finds the user, and the first column becomes that user's
            // RegisterNumber.
            Assert.True(Upload("GDVUSERSNEW", "gut beraten-ID;Vorname;Nachname;Geburtsdatum;Internes Personenkennzeichen;Anlage Datum\n" +
                "20000002-000002-22;Anna;Berger;05.03.1980;2;14.12.2026\n", out message));

            Assert.Equal("20000002-000002-22", User(2)["RegisterNumber"]);
            Assert.StartsWith("gut beraten-ID;Vorname;", Stored("DataFileId"));

            // Fields are matched to the columns by the header's names, extra columns are ignored.
            Assert.True(Upload("GDVUSERSNEW", "Internes Personenkennzeichen;gut beraten-ID;Bemerkung;Vorname;Nachname;Geburtsdatum;Anlage Datum\n" +
                "3;20000003-000003-33;neu;Bernd;Claus;20.07.1975;14.12.2026\n", out message));
            Assert.Equal("20000003-000003-33", User(3)["RegisterNumber"]);
        }

        [Fact]
        public void FeedbackWithTooFewColumnsOrUnknownUsersIsAnsweredWithTheCodesMessage()
        {
            string message;
            // Three columns fall short of the six this code key expects. The caller only gets a
            // general message, while the protocol states both counts.
            Assert.False(Upload("GDVUSERSNEW", "gut beraten-ID;Vorname;Nachname\n20000002-000002-22;Anna;Berger\n", out message));
            Assert.Contains("error reading the given input file", message);
            Assert.Contains("Number of columns (3) in the input file is smaller than expected (6)!", Stored("LogFileId"));

            // Internal id 99 matches no user, so the upload reports failure.
            Assert.False(Upload("GDVUSERSNEW", "gut beraten-ID;Vorname;Nachname;Geburtsdatum;Internes Personenkennzeichen;Anlage Datum\n" +
                "20000009-000009-99;Nobody;Known;05.03.1980;99;14.12.2026\n", out message));
            Assert.Contains("at least one of the existing rows", message);
        }

        [Fact]
        public void CreditPointFeedbackStoresBookingIdAndAccountStartOnTheBooking()
        {
            string message;
            // Credit-point feedback finds the booking by its internal booking id, a Score Guid.
            // The register booking id goes to AcknowledgementInfo and Kontobeginn to
            // QualificationStart.
            Assert.True(Upload("GDVCREDITPOINTS", "WBDBuchungsId;gutberatenId;Internes Personenkennzeichen;interne BuchungsID;Kontobeginn\n" +
                "100000000010;10000001-000001-01;4;5c000000-0000-4000-8000-000000000002;01.01.2025\n", out message));

            DataRow score = Score("5c000000-0000-4000-8000-000000000002");
            Assert.Equal("100000000010", score["AcknowledgementInfo"]);
            Assert.Equal(new DateTime(2025, 1, 1), score["QualificationStart"]);

            // A malformed internal booking ID fails its row only.
            Assert.False(Upload("GDVCREDITPOINTS", "WBDBuchungsId;gutberatenId;Internes Personenkennzeichen;interne BuchungsID;Kontobeginn\n" +
                "100000000011;10000001-000001-01;4;5c000000-0000-4000;01.01.2025\n" +
                "100000000012;10000001-000001-01;4;5c000000-0000-4000-8000-000000000002;01.01.2025\n", out message));
            Assert.Contains("PARTIALLY SUCCEEDED", message);
            Assert.Contains("The given internal booking ID (5c000000-0000-4000) isn't valid", Stored("LogFileId"));
            // The second, valid row overwrote AcknowledgementInfo with its own booking id, even
            // though the row before it failed.
            Assert.Equal("100000000012", score["AcknowledgementInfo"]);
        }

        [Fact]
        public void CancelationFeedbackAcknowledgesEveryKnownRowAfterAFailedOne()
        {
            string message;
            // The first row's register id is unknown, yet the second row is still handled and
            // acknowledges booking …04.
            Assert.False(Upload("GDVCREDITPOINTCANCELATION", "WBD-Buchungs-ID;gut beraten-ID;Internes Personenkennzeichen;Kontobeginn\n" +
                "100000000099;99999999-999999-99;;\n100000000001;10000001-000001-01;4;01.01.2025\n", out message));

            Assert.Contains("PARTIALLY SUCCEEDED", message);
            Assert.Contains("The given registernumber (99999999-999999-99) wasn't found", Stored("LogFileId"));
            Assert.Equal("100000000001", Score("5c000000-0000-4000-8000-000000000004")["AcknowledgementInfo"]);
        }

        [Fact]
        public void ChangedUsersRefuseAnyFeedbackFile()
        {
            string message;
            // The changed-user exchanger refuses any feedback file, whatever it holds.
            Assert.False(Upload("GDVUSERSCHANGED", "gut beraten-ID\n10000001-000001-01\n", out message));
            Assert.Contains("doesn't need any kind of feedback", message);
        }

        [Fact]
        public void BookingExportBooksUnknownBookingsAndCancelsCancelledOnes()
        {
            string message;
            // booking-export.csv is a booking export of the register, read from the test output
            // folder.
            Assert.True(Upload("GDVCREDITPOINTSIMPORT", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "booking-export.csv")), out message));

            DataRow booked = Database.Rows("Score").Single(r => r.Field<string>("AcknowledgementInfo") == "200000000001");
            // The register's texts for learning form and content become the platform codes
            // Presence and Consulting.
            Assert.Equal(new object[] { 5, "Kundenseminar Kommunikation", 180, "Presence", "Consulting" },
                new[] { booked["UserId"], booked["Title"], booked["EducationTime"], booked["LearningType"], booked["LearningContent"] });
            DataRow[] cancelled = Database.Rows("Score").Where(r => r.Field<string>("AcknowledgementInfo") == "200000000002").ToArray();
            // A cancelled register booking gives the booking plus a counter booking with negated
            // time, linked to it through StornoOf.
            Assert.Equal(new[] { 60, -60 }, cancelled.Select(r => r.Field<int>("EducationTime")));
            Assert.Equal(cancelled[0]["Id"], cancelled[1]["StornoOf"]);
            // The row with this title produces no Score, and only two ExternalItem rows are
            // created.
            Assert.DoesNotContain(Database.Rows("Score"), r => r.Field<string>("Title") == "Altes Seminar");
            Assert.Equal(2, Database.Rows("ExternalItem").Count());

            // Uploading the same file again leaves seven scores, so bookings already taken over
            // aren't booked a second time.
            Assert.True(Upload("GDVCREDITPOINTSIMPORT", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "booking-export.csv")), out message));
            Assert.Equal(7, Database.Rows("Score").Count());
        }

        [Fact]
        public void BookingExportInTheV30LayoutWithRegisterCodesIsBookedToo()
        {
            // Turns the file into the other layout by renaming the learning-form and account-start
            // columns, swapping the trailing columns and putting the register's code in place of
            // the learning-form text. The mapping must still give Presence.
            string v30 = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "booking-export.csv"))
                .Replace(";Lernform;", ";Lernart;").Replace(";Kontobeginn;", ";Beginn erste Zertifizierungsperiode;")
                .Replace("Gesamtzeit seit Kontobeginn;Buchungsart;BDL Name", "Gesamtzeit der Zertifizierungsperiode;Gesamtzeit aller Zertifizierungsperioden")
                .Replace("Präsenzveranstaltung", "001");
            string message;
            Assert.True(Upload("GDVCREDITPOINTSIMPORT", v30, out message));

            Assert.Equal("Presence", Database.Rows("Score").Single(r => r.Field<string>("AcknowledgementInfo") == "200000000001")["LearningType"]);
        }
    }
}
