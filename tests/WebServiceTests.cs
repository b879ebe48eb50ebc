/*
 * Runs the job variants of the exchangers against a RegisterServer on a free loopback port,
 * started for each test from register-seed.xml, and checks the platform rows and the server's
 * tables afterwards. The constructor points every mandator endpoint at that port and sets the
 * mandator's certificate file to a PKCS#12 file made once by openssl. Some tests also drive ISTS
 * and Service directly to check error messages, the order of sign-in steps and which token each
 * thread sends. Dispose disposes the server, and every JobRun must leave the exchanger's Running
 * flag cleared.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GdvRegister;
using PrilaVia.Objects;
using PrilaVia.Parameter;
using Veldabex.Core;
using Xunit;

namespace PrilaVia.Tests
{
    /// <summary>
    /// Job runs against the register stand-in, started for every test from the sample seed, with
    /// a throwaway mandator certificate made by openssl.
    /// </summary>
    public class WebServiceTests : PlatformTest, IDisposable
    {
        /// <summary>
        /// Lazy, so openssl runs once per test process, on the first constructor that reads Value,
        /// in a new folder under the temp path. The legacy PBE-SHA1-3DES and SHA-1 MAC options
        /// write the PKCS#12 file in the older form instead of OpenSSL's newer defaults.
        /// </summary>
        private static readonly Lazy<string> Certificate = new Lazy<string>(() =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "prilavia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            OpenSsl(folder, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=Muster");
            OpenSsl(folder, "pkcs12 -export -in cert.pem -inkey key.pem -out mandator.p12 -passout pass:secret -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            return Path.Combine(folder, "mandator.p12");
        });

        private readonly RegisterServer _register;

        public WebServiceTests()
        {
            // Binding port 0 lets the OS choose a free port, which is read and released before the
            // server takes it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _register = new RegisterServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "register-seed.xml"));
            _register.Start();
            // The sample data holds exactly one mandator, and in each of its six endpoint URLs the
            // configured port is replaced by the chosen one.
            DataRow mandator = Database.Rows("Mandator").Single();
            mandator["CertificateFile"] = Certificate.Value;
            foreach (string endpoint in new[] { "IssueEndPoint", "CreateUserEndPoint", "EditUserEndPoint", "CreateScoreEndPoint", "CancelScoreEndPoint", "RetrieveScoresEndPoint" })
                mandator[endpoint] = mandator.Field<string>(endpoint).Replace(":8731/", ":" + port + "/");
        }

        public void Dispose()
        {
            _register.Dispose();
        }

        private static void OpenSsl(string folder, string arguments)
        {
            // Standard error is redirected and read to its end before WaitForExit, so a full pipe
            // can't stall openssl, and a nonzero exit code fails the test.
            using (Process process = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true }))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static void JobRun(string codeKey)
        {
            // After the job the exchanger's Running flag must be false again, whether the run
            // succeeded or logged a failure.
            Create(codeKey).JobRun(Admin);
            Assert.False(Database.Rows("ExchangerQualification").Single(r => r.Field<string>("Codekey") == codeKey).Field<bool>("Running"));
        }

        private DataRow RegisterBooking(string id)
        {
            // The booking row the server holds under the given register booking id.
            return _register.Data.Tables["Booking"].AsEnumerable().Single(r => r.Field<string>("WBDBuchungsId") == id);
        }

        [Fact]
        public void NewUsersJobRegistersTheUsersAndKeepsTheFailedOnesWithTheirError()
        {
            // A user the load step leaves out of the output (no country) isn't sent.
            Database.AddRow("User", 7, Mandator.Id, 2, "Gerd", "Hahn", new DateTime(1982, 2, 2));
            // Joining user 7 to the qualification puts it in the job's selection.
            Database.AddRow("QualificationMember", Qualification, 7);

            JobRun("GDVJOBUSERSNEW");

            // Users 2 and 3 now hold valid register ids, and the server stores each of them with
            // the platform user id as internal person id.
            foreach (int userId in new[] { 2, 3 })
            {
                string registerId = User(userId).Field<string>("RegisterNumber");
                Assert.True(GdVUser.IsValidAgentId(registerId));
                Assert.Equal(userId.ToString(), _register.Data.Tables["Person"].AsEnumerable().Single(p => p.Field<string>("gutberatenId") == registerId)["InternesPersonenkennzeichen"]);
            }
            // Users 6 and 7 get no id. The server holds four persons, its two seeded ones plus
            // users 2 and 3.
            Assert.Equal(DBNull.Value, User(6)["RegisterNumber"]);
            Assert.Equal(DBNull.Value, User(7)["RegisterNumber"]);
            Assert.Equal(4, _register.Data.Tables["Person"].Rows.Count);
            // The error file keeps the failed user's row together with the reason from the
            // mandatory field check.
            string errors = Stored("ErrorFileId");
            Assert.Contains(";Eva;Fuchs;", errors);
            Assert.Contains("Missing mandatory fields (Authentification Phone for this User (6 - Fuchs Eva) is empty!", errors);
        }

        [Fact]
        public void ChangedUsersJobSendsTheChangedUsers()
        {
            User(4)["Lastname"] = "Dorn-Weber";
            User(5)["Lastname"] = "Ernst-Neu";
            // Without a country, user 5's change isn't sent, so that person keeps its old name at
            // the server. The error file holds exactly one line.
            User(5)["Country"] = DBNull.Value;

            JobRun("GDVUSERSCHANGED");

            Assert.Equal("Dorn-Weber", _register.Data.Tables["Person"].AsEnumerable().Single(p => p.Field<string>("gutberatenId") == "10000001-000001-01")["Name"]);
            Assert.Equal("Ernst", _register.Data.Tables["Person"].AsEnumerable().Single(p => p.Field<string>("gutberatenId") == "10000002-000002-02")["Name"]);
            Assert.Equal(1, Stored("ErrorFileId").Split('\n').Count(line => line.Length > 0));
        }

        [Fact]
        public void CreditPointsJobReportsTheBookingsOfRegisteredUsersOnly()
        {
            JobRun("GDVCREDITPOINTS");

            DataRow reported = Score("5c000000-0000-4000-8000-000000000002");
            // The score's AcknowledgementInfo is the booking id the server assigned, and
            // QualificationStart is taken from the register.
            Assert.Equal("Webinar Cyberversicherung", RegisterBooking(reported.Field<string>("AcknowledgementInfo"))["NameBildungsmassnahme"]);
            Assert.Equal(new DateTime(2025, 1, 1), reported["QualificationStart"]);
            // The booking of the user without a register id stays unacknowledged.
            Assert.Equal(DBNull.Value, Score("5c000000-0000-4000-8000-000000000001")["AcknowledgementInfo"]);
            Assert.Equal(4, _register.Data.Tables["Booking"].Rows.Count);
        }

        [Fact]
        public void CreditPointsJobAcknowledgesABookingWhoseAccountStartTheRegisterLeavesEmpty()
        {
            // With an empty account start at the register, the booking is still acknowledged and
            // QualificationStart stays null.
            _register.Data.Tables["Person"].AsEnumerable().Single(p => p.Field<string>("gutberatenId") == "10000001-000001-01")["Kontobeginn"] = "";

            JobRun("GDVCREDITPOINTS");

            DataRow reported = Score("5c000000-0000-4000-8000-000000000002");
            Assert.False(reported.IsNull("AcknowledgementInfo"));
            Assert.Equal(DBNull.Value, reported["QualificationStart"]);
        }

        [Fact]
        public void CancelationJobCancelsTheBookingAtTheRegisterAndAcknowledgesIt()
        {
            Guid unregistered = new Guid("5c000000-0000-4000-8000-000000000001");
            // Gives the booking of the user without a register id a register booking id and adds a
            // counter booking of −240 that points to it.
            Score(unregistered.ToString())["AcknowledgementInfo"] = "300000000001";
            Database.AddRow("Score", Guid.NewGuid(), 2, Qualification, null, null, "Präsenzseminar Altersvorsorge", new DateTime(2026, 10, 1),
                new DateTime(2026, 10, 1), -240, "Presence", "Insurance1", unregistered);

            JobRun("GDVCREDITPOINTCANCELATION");

            // The register booking is flagged as cancelled and score …04 is acknowledged. The
            // counter booking of the user without a register id is neither sent nor acknowledged.
            Assert.Equal("true", RegisterBooking("100000000001")["Storniert"]);
            Assert.Equal("100000000001", Score("5c000000-0000-4000-8000-000000000004")["AcknowledgementInfo"]);
            Assert.True(Database.Rows("Score").Single(r => r.Field<Guid?>("StornoOf") == unregistered).IsNull("AcknowledgementInfo"));
        }

        [Fact]
        public void ImportJobBooksTheRegistersBookingsOfEveryRegisteredUser()
        {
            JobRun("GDVCREDITPOINTSIMPORT");

            DataRow booked = Database.Rows("Score").Single(r => r.Field<string>("AcknowledgementInfo") == "200000000001");
            Assert.Equal(new object[] { 5, 180, "Presence", "Consulting", new DateTime(2024, 1, 1) },
                new[] { booked["UserId"], booked["EducationTime"], booked["LearningType"], booked["LearningContent"], booked["QualificationStart"] });
            Assert.Equal(new[] { 60, -60 }, Database.Rows("Score").Where(r => r.Field<string>("AcknowledgementInfo") == "200000000002").Select(r => r.Field<int>("EducationTime")));
            // The run's data file keeps the register's booking fields, one row of which is matched
            // here.
            Assert.Contains(";True;2026-11-05;Verlag Süd;U3;88888;", Stored("DataFileId"));
        }

        [Fact]
        public void JobWithFailedPreconditionsSendsNothingAndLogsWhy()
        {
            // Without a PartnerId the job stops at its precondition check and writes a FATAL line
            // to the protocol.
            Database.Rows("Mandator").Single()["PartnerId"] = DBNull.Value;
            JobRun("GDVJOBUSERSNEW");
            Assert.Contains("FATAL: problems starting the logic due of failed precodintions: Found GDV Exchangers configured for mandator Muster Versicherung, but will be ingored due of no PartnerId", Stored("LogFileId"));

            Database.Rows("Mandator").Single()["PartnerId"] = "4711";
            // With a certificate file that doesn't exist, the job logs that no certificate was
            // found for the mandator.
            Database.Rows("Mandator").Single()["CertificateFile"] = "missing.p12";
            JobRun("GDVCREDITPOINTS");
            Assert.Contains("No Certificate X509 found for mandator Muster Versicherung", Stored("LogFileId"));

            // Neither job sent anything: the server still holds only its two seeded persons, and
            // no booking was marked as exported.
            Assert.Equal(2, _register.Data.Tables["Person"].Rows.Count);
            Assert.Empty(Database.Rows("ScoreExport"));
        }

        [Fact]
        public void IstsErrorsReachTheCallersMessage()
        {
            // A blank partner id gets past the precondition check, but the token request refuses
            // it, and that text reaches the run's error file.
            Database.Rows("Mandator").Single()["PartnerId"] = " ";
            JobRun("GDVJOBUSERSNEW");
            Assert.Contains("No partner id given for the token request", Stored("ErrorFileId"));

            Database.Rows("Mandator").Single()["PartnerId"] = "4711";
            ISTS token = new ISTS(Mandator.ServiceSettings);
            // The sign-in order is: inquire a token, load the certificate, sign the challenge. A
            // second SignChallenge fails because no new challenge was issued.
            Assert.True(token.InquireToken());
            Assert.True(token.LoadMandatorCertificate(Certificate.Value, "secret"));
            Assert.True(token.SignChallenge());
            Assert.False(token.SignChallenge());
            Assert.Equal("No challenge was issued in this session", token.LastError.ErrorMessage);

            // Reading the assertion signs in again when none is stored, with the certificate loaded.
            token = new ISTS(Mandator.ServiceSettings);
            // Reading SAMLAssertion before a certificate is loaded gives null and sets LastError.
            // After loading, the same read signs in and returns an assertion.
            Assert.Null(token.SAMLAssertion);
            Assert.StartsWith("LoadMandatorCertificate hadn't been executed correctly!", token.LastError.ErrorMessage);
            Assert.True(token.LoadMandatorCertificate(Certificate.Value, "secret"));
            Assert.NotNull(token.SAMLAssertion);
        }

        [Fact]
        public void EveryThreadSendsTheTokenOfItsOwnSignIn()
        {
            Veldabex.BizObjects.Mandator.GdvServiceSettings settings = Mandator.ServiceSettings;
            ErstanlageEingabeparameter person = new ErstanlageEingabeparameter();
            string message;
            Assert.True(person.FillData(Adviser(2), out message));

            // PrepareRequest on this thread uses the first partner id. Another thread then
            // prepares with a changed one, and Execute here must still send this thread's token,
            // so the created person carries the first id.
            Assert.True(Service.PrepareRequest(settings, out message));
            Database.Rows("Mandator").Single()["PartnerId"] = "4712";
            Thread other = new Thread(() => Service.PrepareRequest(Mandator.ServiceSettings, out message));
            other.Start();
            other.Join();
            Service.Execute(settings.Endpoints.CreateUser, ServiceSettings.Templates.User.Created, person);

            Assert.Equal("4711", _register.Data.Tables["Person"].AsEnumerable().Single(p => p.Field<string>("InternesPersonenkennzeichen") == "2")["OrganisationsId"]);
        }

        [Fact]
        public void RefusedReportsKeepTheRegistersFaultAndTheJobGoesOn()
        {
            // User 5 gets a register id the server doesn't know, plus a new booking. The refused
            // report lands in the error file with the server's fault text, and the other booking
            // is still acknowledged.
            User(5)["RegisterNumber"] = "99999999-999999-99";
            Database.AddRow("Score", Guid.NewGuid(), 5, Qualification, null, null, "Webinar Recht", new DateTime(2026, 11, 1), new DateTime(2026, 11, 1), 45, "GuidedELearning", "Consulting");

            JobRun("GDVCREDITPOINTS");

            Assert.Contains(";Webinar Recht;01.11.2026;01.11.2026;Gesteuertes E-Learning;;Beratungskompetenz;;45;", Stored("ErrorFileId"));
            Assert.Contains(";Unknown gutberatenId 99999999-999999-99;", Stored("ErrorFileId"));
            Assert.False(Score("5c000000-0000-4000-8000-000000000002").IsNull("AcknowledgementInfo"));
        }
    }
}
