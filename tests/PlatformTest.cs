/*
 * Base class of every test class. Its constructor sets the German culture and reloads the sample
 * platform data before each test. Its helpers create and run exchangers, upload feedback CSVs, and
 * read back users, bookings and stored files. CSV text is encoded and decoded with code page 1252
 * in both directions. Parallel tests are switched off for the assembly because every test works on
 * the same static Database and on process-wide culture settings.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PrilaVia.Objects;
using Veldabex.BizObjects;
using Veldabex.Core;
using Veldabex.Export;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaVia.Tests
{
    /// <summary>
    /// Loads the sample platform data of the start before every test and runs in the German
    /// culture, as the platform does.
    /// </summary>
    public abstract class PlatformTest
    {
        protected static readonly Guid Qualification = new Guid("11111111-1111-4111-8111-111111111111");

        protected PlatformTest()
        {
            // Both the default and the current thread culture are set, so dates are written and
            // read as dd.MM.yyyy on this thread and on threads started later.
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // Reloading platform.xml resets every table, which undoes whatever the previous test
            // changed.
            Database.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform.xml"));
            // Export runs write a copy into this folder, so it has to exist before any run.
            Directory.CreateDirectory(Database.ResolvePath("drop"));
        }

        protected static Mandator Mandator
        {
            // Built from the first Mandator row's id, so each read creates a new Mandator object.
            get { return new Mandator(Database.Rows("Mandator").First().Field<Guid>("Id")); }
        }

        protected static AppUser Admin
        {
            get { return Mandator.SystemUser; }
        }

        protected static IExchanger Create(string codeKey, bool simulate = false)
        {
            // Every exchanger is created for the single qualification held in Qualification.
            IExchanger exchanger = ExchangeFactory.CreateExporter(Mandator, codeKey, Qualification);
            exchanger.SimulateExporter = simulate;
            return exchanger;
        }

        protected static string[] Export(string codeKey, bool simulate = false)
        {
            IFileHandler file = Create(codeKey, simulate).Run(Admin);
            // Lines are split on '\n' with empty entries dropped, so a trailing newline adds no
            // element and an export without rows gives one element, the header.
            return Encoding.GetEncoding(1252).GetString(file.DataStream.ToArray()).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        protected static bool Upload(string codeKey, string csv, out string message)
        {
            using (StreamReader reader = new StreamReader(new MemoryStream(Encoding.GetEncoding(1252).GetBytes(csv)), Encoding.GetEncoding(1252)))
                return Create(codeKey).UploadFeedbackFile(reader, out message, Admin);
        }

        protected static GdVUser Adviser(int userId, DateTime? changedSince = null)
        {
            // Loads the user through GetGdvUsers with the given changedSince, picks the row for
            // userId (Single throws if it isn't there), then loads the extended data that the rule
            // checks read.
            GdVUser user = new GdVUser(BOUser.GDV.GetGdvUsers(Mandator, Qualification, changedSince, 0, false).Rows.Cast<DataRow>()
                .Single(r => r.Field<int>("intUserCn") == userId));
            user.loadExtendedData(Mandator);
            return user;
        }

        protected static DataRow User(int userId)
        {
            return Database.Rows("User").Single(r => r.Field<int>("UserId") == userId);
        }

        protected static DataRow Score(string id)
        {
            return Database.Rows("Score").Single(r => r.Field<Guid>("Id") == new Guid(id));
        }

        /// <summary>
        /// Text of the file stored under the given column of the newest exchanger log entry.
        /// </summary>
        protected static string Stored(string column)
        {
            DataRow entry = Database.Rows("ExchangerLog").Last();
            DataRow file = Database.Rows("File").Single(r => r.Field<Guid>("Id") == entry.Field<Guid>(column));
            return Encoding.GetEncoding(1252).GetString(file.Field<byte[]>("Content"));
        }
    }
}
