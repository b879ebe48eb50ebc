/*
 * Runs each export exchanger against the sample platform data and checks the CSV lines it returns,
 * decoded as Windows-1252 text. The tests also check what a run leaves behind: ScoreExport marks
 * that keep bookings from being exported twice, the copy in the drop folder, the protocol and data
 * files stored for the run, and the Running flag that blocks a second run. xUnit makes a new
 * instance for each test, so the PlatformTest constructor reloads the data and rows changed here
 * don't reach the next test.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Veldabex.Core;
using Xunit;

namespace PrilaVia.Tests
{
    public class ExportTests : PlatformTest
    {
        [Fact]
        public void NewUserExportsListTheUsersWithoutRegisterNumber()
        {
            // In the sample data GDVUSERSINITIAL yields a header and one user row, and only the
            // first six header columns are compared.
            string[] initial = Export("GDVUSERSINITIAL");
            Assert.Equal("Anrede;Titel;Vorname;Nachname;Namenszusatz;Geburtsdatum", string.Join(";", initial[0].Split(';').Take(6)));
            Assert.Equal(new[] { "Frau;Dr.;Anna;Berger;;05.03.1980;anna.berger@example.de;0171 1234567;DE;50667;Köln;Domstraße;1;001;;anna.berger@example.de;0221 123456;0171 1234567;;Ja;Ja;;001;;Ja;Nein;2" },
                initial.Skip(1));
            // The last column of a new-user row holds the platform user id (2 in the row above),
            // so this pins which users are exported and in what order.
            Assert.Equal(new[] { "2", "3", "6" }, Export("GDVUSERSNEW").Skip(1).Select(line => line.Split(';').Last()));
        }

        [Fact]
        public void ChangedUserExportListsUsersChangedSinceTheOlderOfTheNewUserRuns()
        {
            // The two ActionLog rows give the two new-user exchanger ids last runs at different
            // times. Going by the test's name, the changed-user export counts changes from the
            // older of these runs.
            Guid jobRuns = new Guid("e0000000-0000-4000-8000-000000000003"), userRuns = new Guid("e0000000-0000-4000-8000-000000000002");
            Database.AddRow("ActionLog", Guid.NewGuid(), "Unknown", "job run", 1, jobRuns, 1, new DateTime(2026, 6, 1));
            Database.AddRow("ActionLog", Guid.NewGuid(), "Unknown", "csv run", 1, userRuns, 1, new DateTime(2026, 12, 5));

            string[] changed = Export("GDVUSERSCHANGED");

            Assert.Equal("gut beratenID", changed[0].Split(';').First());
            Assert.Equal("Synchonisationsstrategie", changed[0].Split(';').Last());
            // Only the one user who has a register id and changed after that cutoff comes out,
            // with the register id in the first column.
            Assert.Equal(new[] { "10000001-000001-01;Frau;;Clara;Dorn;;15.01.1985;clara.dorn@example.de;040 555123;DE;20095;Hamburg;Mönckebergstraße;7;002;;clara.dorn@example.de;040 555123;;;;001;;Ja;4;1" },
                changed.Skip(1));
        }

        [Fact]
        public void CreditPointExportMarksTheExportedBookingsAndWritesTheDropFolder()
        {
            string[] export = Export("GDVCREDITPOINTS");

            Assert.Equal(new[] { "Dorn;Clara;4;10000001-000001-01;Webinar Cyberversicherung;10.11.2026;10.11.2026;Gesteuertes E-Learning;;Privat-Sach-/Schadenversicherung;;90;5c000000-0000-4000-8000-000000000002;;Sabine;Admin;0221 999000;bildung@muster-versicherung.example" },
                export.Skip(1));
            // The booking of the user without a register id is left out of the CSV, but the run's
            // protocol file names that user.
            Assert.Contains("missing gutberatenId for the User 2", Stored("LogFileId"));
            // Exactly one ScoreExport row is written, for the exported booking, and this is what
            // keeps it out of later runs.
            Assert.Equal(new Guid("5c000000-0000-4000-8000-000000000002"), Database.Rows("ScoreExport").Single().Field<Guid>("ScoreId"));
            // The file in the drop folder must equal the returned data line for line, read with
            // the same code page.
            Assert.Equal(File.ReadAllLines(Database.ResolvePath("drop/GDV_Bildungszeit_Gut beraten 2026.csv"), System.Text.Encoding.GetEncoding(1252)), export);
            // A second run finds nothing left to export, so only the header line remains.
            Assert.Single(Export("GDVCREDITPOINTS"));
        }

        [Fact]
        public void CancelationExportListsTheRegisterIdOfTheCancelledBooking()
        {
            // The cancellation export is the header plus one row that pairs the register's booking
            // id with the adviser's register id.
            Assert.Equal(new[] { "WBD-Buchungs-ID;gut beraten-ID;Ansprechpartner Titel;Ansprechpartner Vorname;Ansprechpartner Nachname;Ansprechpartner Telefon;Ansprechpartner E-Mail",
                "100000000001;10000001-000001-01;;Sabine;Admin;0221 999000;bildung@muster-versicherung.example" }, Export("GDVCREDITPOINTCANCELATION"));
        }

        [Fact]
        public void SimulationAddsTheInfoColumnAndMarksNothing()
        {
            // simulate = true sets SimulateExporter on the exchanger before Run.
            string[] export = Export("GDVCREDITPOINTS", true);

            // A simulation puts an INFO column in front of every line. It writes no ScoreExport
            // rows and logs its action as a simulation.
            Assert.StartsWith("INFO;Name;", export[0]);
            Assert.StartsWith("SIMULATION - nicht an die GDV senden;Dorn;Clara;", export[1]);
            Assert.Empty(Database.Rows("ScoreExport"));
            Assert.Equal("ExchangerExportSimulation", Database.Rows("ActionLog").Last().Field<string>("Action"));
        }

        [Fact]
        public void EveryRunStoresItsProtocolAndDataAndOnlyOneRunsAtATime()
        {
            // Users 10 to 39 are added to the qualification so that this run has more rows to
            // write.
            for (int userId = 10; userId < 40; userId++)
            {
                Database.AddRow("User", userId, Mandator.Id, 2, "Max", "Muster" + userId, new DateTime(1980, 1, 1), null, null, null, null, "DE");
                Database.AddRow("QualificationMember", Qualification, userId);
            }
            IExchanger exchanger = Create("GDVUSERSNEW");
            // Run returns a file handler whose DataStream holds the CSV bytes.
            byte[] export = exchanger.Run(Admin).DataStream.ToArray();

            // One run leaves one ExchangerLog entry. Its DataFileId points to a stored file whose
            // name and bytes match the export.
            DataRow entry = Database.Rows("ExchangerLog").Single();
            Assert.Equal(new Guid("e0000000-0000-4000-8000-000000000002"), entry.Field<Guid>("ExchangerId"));
            DataRow data = Database.Rows("File").Single(r => r.Field<Guid>("Id") == entry.Field<Guid>("DataFileId"));
            Assert.Equal("GDV_Neuanlage_Gut beraten 2026.csv", data.Field<string>("FileName"));
            Assert.Equal(export, data.Field<byte[]>("Content"));
            Assert.Contains("INFO: Exporter started by user Sabine Admin", Stored("LogFileId"));

            // Setting Running by hand makes the next Run throw DuplicateException, and
            // ChangeExchangerState(false) clears the flag again.
            Database.Rows("ExchangerQualification").Single(r => r.Field<string>("Codekey") == "GDVUSERSNEW")["Running"] = true;
            Assert.Throws<DuplicateException>(() => exchanger.Run(Admin));
            exchanger.ChangeExchangerState(false);
            Assert.NotNull(exchanger.Run(Admin));

            // A run that fails doesn't leave the exchanger flagged as running.
            Database.Rows("Exchanger").Single(r => r.Field<string>("Codekey") == "GDVUSERSNEW")["DropFolder"] = "missing";
            // An exchanger created after the drop folder is pointed at a directory that doesn't
            // exist fails while writing its copy, and the Run that follows must still be accepted.
            Assert.Throws<DirectoryNotFoundException>(() => Create("GDVUSERSNEW").Run(Admin));
            Assert.NotNull(exchanger.Run(Admin));
        }
    }
}
