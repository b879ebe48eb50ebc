/*
 * Loads the platform data file, takes the first mandator and its system user, and creates an
 * exchanger for the code key and qualification id given as arguments. The fourth argument picks
 * the action: run an export and write the returned file, run the job, hand a feedback file to the
 * exchanger, or clear its running flag. It then prints the stored files of the log entries this
 * run added, and saves the data even when the exchanger throws.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Veldabex.BizObjects;
using Veldabex.Core;
using Veldabex.Export;

namespace PrilaVia.Example
{
    /// <summary>
    /// Does the platform's part for one exchanger run: loads the platform data, creates the
    /// exchanger for a code key and qualification, runs it, prints what came back and the stored
    /// protocol, and saves the data.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Upload also needs the feedback file as a fifth argument; a short command line
            // returns 2 before the data file is loaded.
            if (args.Length < 4 || (args[3] == "upload" && args.Length < 5))
            {
                Console.WriteLine("usage: PrilaVia.Example.exe DATAFILE CODEKEY QUALIFICATIONID export|job|upload FILE|reset [--simulate]");
                return 2;
            }
            // The platform runs its German mandators in the German culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // Sends log4net output to the console.
            log4net.Config.BasicConfigurator.Configure();
            Database.Load(args[0]);
            // An empty Mandator table makes First throw here, before the try, so nothing is saved.
            Mandator mandator = new Mandator(Database.Rows("Mandator").First().Field<Guid>("Id"));
            AppUser user = mandator.SystemUser;
            // The number of log rows before the run, which the loop below skips so that only this
            // run's entries are printed: with 3 rows before and 5 after, the last two are shown.
            int logEntries = Database.Table("ExchangerLog").Rows.Count;
            try
            {
                using (IExchanger exchanger = ExchangeFactory.CreateExporter(mandator, args[1], new Guid(args[2])))
                {
                    // Contains scans every argument, so the flag may stand at any position.
                    exchanger.SimulateExporter = args.Contains("--simulate");
                    // An unknown action matches no case: the exchanger is created and disposed
                    // without running, and the program still saves and returns 0.
                    switch (args[3])
                    {
                        case "export":
                            IFileHandler file = exchanger.Run(user);
                            if (file != null)
                            {
                                // FileName is used as the path, so a bare name lands in the
                                // working directory.
                                File.WriteAllBytes(file.FileName, file.DataStream.ToArray());
                                Console.WriteLine("Export written to {0}", file.FileName);
                            }
                            break;
                        case "job":
                            exchanger.JobRun(user);
                            break;
                        case "upload":
                            string message;
                            // The true argument lets a byte order mark in the file override the
                            // exchanger's encoding.
                            using (StreamReader reader = new StreamReader(args[4], exchanger.Encoding, true))
                            {
                                bool success = exchanger.UploadFeedbackFile(reader, out message, user);
                                Console.WriteLine("Upload result: {0} {1}", success, message);
                            }
                            break;
                        case "reset":
                            exchanger.ChangeExchangerState(false);
                            Console.WriteLine("Running flag cleared");
                            break;
                    }
                }
                foreach (DataRow entry in Database.Table("ExchangerLog").Rows.Cast<DataRow>().Skip(logEntries))
                {
                    foreach (string column in new[] { "DataFileId", "ErrorFileId", "LogFileId" })
                    {
                        // When the entry has no file in this column, its id is null and no file
                        // row with an id matches, so the column is skipped.
                        DataRow stored = Database.Rows("File").FirstOrDefault(f => f.Field<Guid?>("Id") == entry.Field<Guid?>(column));
                        if (stored == null)
                            continue;
                        // The protocol is written as UTF-8, data and error files in the exchanger's code page.
                        Encoding encoding = stored.Field<string>("MimeType") == "text/plain" ? Encoding.UTF8 : Encoding.GetEncoding(1252);
                        Console.WriteLine("--- stored {0}:{1}{2}", stored["FileName"], Environment.NewLine, encoding.GetString(stored.Field<byte[]>("Content")));
                    }
                }
            }
            finally
            {
                // Runs before an exception propagates, so rows the exchanger added before failing
                // are still saved.
                Database.Save();
            }
            return 0;
        }
    }
}
