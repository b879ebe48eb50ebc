using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using PrilaVia.Logic.Base;
using PrilaVia.Parameter;
using PrilaVia.Objects;
using static PrilaVia.Service;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Export;
using Veldabex.Export.Helper;

namespace PrilaVia
{
    /// <summary>
    /// Exporter for new users based on GDV qualification content and VIVERSA execution logic
    /// </summary>
    internal sealed class GdvUsersNew : ExchangerBase
    {
        /******* local member scope *******/

        private bool paramOnlyUsersWithScores = true;

        /******* constructors *******/
        public GdvUsersNew(Mandator mandator, string codeKey, Guid qualificationId, bool onlyUsersWithScores)
            : base(mandator, codeKey, qualificationId)
        {
            // When true, only users that have scores are retrieved for the new-user export.
            paramOnlyUsersWithScores = onlyUsersWithScores;
        }
        /******* abstract ExchangerBase overrides *******/

        /// <summary>
        /// overriden methods
        /// </summary>
        protected override void internalLoadData()
        {
            // like the name said - load some needed data...
            BaseLogicExporter userExporter = null;

            DataTable users = new DataTable();
            bool rowOk = false;

            writeLog(ExchangerLogLevels.INFO, "Internal loading of relevant information");
            // true together with a null date selects new users rather than changes since a date,
            // as opposed to the changed-user exporter.
            userExporter = new UserLogicWriter(this, true, this._qualificationId, null);

            writeLog(ExchangerLogLevels.INFO, String.Format("Executing BRIVOVIK User retrieving with parameter (onlyUsersWithScore = {0})", this.paramOnlyUsersWithScores ? "true" : "false"));
            users = ((UserLogicWriter)userExporter).RetrieveUsers(_mandator, this.paramOnlyUsersWithScores);
            _data = userExporter.CreateDataStructure();
 
            if (users != null && users.Rows.Count > 0)
            {
                writeLog(ExchangerLogLevels.INFO, "Creating data structure for the export");

                foreach (DataRow row in users.Rows)
                {
                    rowOk = false;

                    try
                    {
                        if (userExporter.AddRowToTable(row, _mandator, this._data))
                        {
                            rowOk = true;
                            // A row that cannot be locked is removed again, so another run cannot
                            // export it as well.
                            if (!userExporter.markRowAsExported(row))
                            {
                                writeLog(ExchangerLogLevels.WARN, String.Format("Entry {0} couldn't be locked for this execution. Entry will be removed from current output.", row[0].ToString()));
                                if (_data.Rows.Count > 0)
                                    _data.Rows.RemoveAt(_data.Rows.Count - 1);
                            }
                        }
                        else
                        {
                            writeLog(ExchangerLogLevels.WARN, String.Format("Entry {0} couldn't be added to the output data structure!", row[0].ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        // rowOk makes sure a row is only removed when this iteration added it.
                        if (rowOk && _data.Rows.Count > 0)
                            _data.Rows.RemoveAt(_data.Rows.Count - 1);
                        writeLog(ExchangerLogLevels.ERROR, String.Format("Error looping candidates for Export: {0}", ex.ToString()));
                    }
                }

                // For web service runs, _data keeps the raw user rows and _dataError keeps one
                // formatted row for each user to send, for error tracking.
                if (this._executionType == ExecutionType.WebService)
                {
                    // - backup data structure in _dataError structure -> will be created on feedback file while importing data for determine no lock
                    logExporterWebServiceSwap();
                    _dataError = _data;
                    _data = users;
                }
            }
            else
            {
                writeLog(ExchangerLogLevels.INFO, "no relevant information / data could be found for the selected exchanger");
            }
        }

        protected override bool checkExporterPreconditions(ExecutionType executionType)
        {
            bool retVal = true;

            if (executionType == ExecutionType.WebService)
            {
                return GdvHelperMethods.checkWebservicePrecondition(_mandator, out _preConditionError);
            }
            else
            {
                // The null check on _mandator must come before the PartnerId access.
                if (this._mandator == null || String.IsNullOrEmpty(this._mandator.ServiceSettings.PartnerId) ||
                     this._mandator.ServiceSettings.PartnerId.Trim().Length == 0)
                {
                    retVal = false;
                    this._preConditionError = "Mandator 'companyId' is missing or empty and is mandatory for this kind of Exporter";
                }
            }

            return retVal;
        }

        /// <summary>
        /// run / start exchanger with internal loaded and ready data filled
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        protected override IFileHandler ManualRunImpl(AppUser user)
        {
            IFileHandler writer = null;

            writeLog(ExchangerLogLevels.INFO, string.Format("preparing output CSV file {0} with encoding CP1252", ExportFileName()));

            writer = FileHandlerFactory.GetObject(ExportFormat.CSV, _data, Encoding);
            writer.FileName = this.ExportFileName();

            if (_exchanger.HasDropFolder)
            {
                using (FileStream file = File.Create(Path.Combine(this._exchanger.DropFolder, ExportFileName())))
                {
                    writeLog(ExchangerLogLevels.INFO, string.Format("writing additionally the output CSV to dropfolder {0}", this._exchanger.DropFolder));
                    writer.DataStream.WriteTo(file);
                }
            }

            return writer;
        }

        /// <summary>
        /// Creates each user through the web service. Successful ones go into a feedback table that
        /// replaces _data and is written back to store the assigned ids.
        /// </summary>
        protected override void JobRunImpl(AppUser user)
        {
            // jobrun behaviour
            UserLogicReader userLogReader = new UserLogicReader(this, ((ExchangerType)_exchanger).Logic.ToString());

            // determine new fields
            writeLog(ExchangerLogLevels.INFO, "creating internal data structure for webservice feedback");
            DataTable data = userLogReader.CreateDataStructure();
            // create the _dataError structure for all rows of the user structure to easier find for the feedback file!
            userLogReader.CreateErrorDataStructure(ref this._dataError);

            if (_data != null)
            {
                writeLog(ExchangerLogLevels.INFO, String.Format("calling webservice for creating users #{0}", _data.Rows.Count.ToString()));

                foreach (DataRow row in _data.Rows)
                {
                    writeLog(ExchangerLogLevels.INFO, String.Format("creating single user via webservice execution intUserCn={0}", row["intUserCn"].ToString()));
                    DataRow outputRow = null;
                    // create the user object
                    GdVUser tmpUser = new GdVUser(row);

                    if (tmpUser.loadExtendedData(this._mandator))
                    {
                        StopWatch swTimer = new StopWatch();
                        string message = String.Empty;
                        outputRow = null;
                        // A user that the load step left out of the output (not lockable, or not
                        // added) has no row in _dataError and is not sent.
                        DataRow errorRow = this._dataError.Select("[Internes Personenkennzeichen] = '" + tmpUser.UserId.ToString() + "'").FirstOrDefault();
                        if (errorRow == null)
                            continue;

                        if (!User.Create(_mandator.ServiceSettings, ref tmpUser, out message))
                        {
                            // error while creating the user - AddErrorMessage is second approach - the first approach removes this row in error data structure!
                            userLogReader.AddErrorMessage(ref errorRow, message);
                            writeLog(ExchangerLogLevels.WARN, String.Format("Error while trying to submit New User {0} with error {1}", 
                                                                            tmpUser.ToString(), message));
                        }
                        else
                        {
                            swTimer.EndTick();

                            // delete this row in the error data set - we only need one entry for each user, row remove will be needed for easier select statement in bottom of loop
                            if (errorRow != null)
                                this._dataError.Rows.Remove(errorRow);

                            // some debugging information
                            writeLog(ExchangerLogLevels.DEBUG, String.Format("Creating User {0} via Webservice took {1} ms", 
                                                                            tmpUser.UserId, swTimer.TimeTaken));
                            // create a new row in internal structure for webservice output (e.g. needed for scoreexporter)
                            outputRow = data.NewRow();
                            // fill the internal structure
                            outputRow["Vorname"] = tmpUser.Firstname;
                            outputRow["Nachname"] = tmpUser.Lastname;
                            // Birthday must have a value for a created user, because .Value throws
                            // on null. It is written as dd.MM.yyyy, e.g. 05.03.1980.
                            outputRow["Geburtsdatum"] = tmpUser.Birthday.Value.ToString("dd.MM.yyyy");
                            outputRow["Internes Personenkennzeichen"] = tmpUser.UserId;
                            outputRow["gut beraten-ID"] = tmpUser.AgentId; // if no override intouserpnr == webservice user.id
                            // The local current date is used as the creation date, not a date
                            // returned by the service.
                            outputRow["Anlage Datum"] = DateTime.Now.ToString("dd.MM.yyyy");
                            writeLog(ExchangerLogLevels.INFO, "user created successfully adding to internal feedback structure!");
                            // add this row to internal data structure
                            data.Rows.Add(outputRow);
                        }
                    }
                    else
                    {
                        // scores couldn't be loaded --> ignore this given user
                        writeLog(ExchangerLogLevels.WARN, String.Format("Extended Data for the user couldn't be loaded. User {0} will be ignored for creation.", tmpUser.ToString()));
                    }
                }
            }

            // overwrite global data collector 
            _data = data;
            // create the data structure for webservice result feedback...
            if (data != null && data.Rows.Count > 0)
            {
                writeLog(ExchangerLogLevels.INFO, String.Format("Webservice execution created records for updating registerId (#{0})", data.Rows.Count.ToString()));
                // Only reached when at least one user was created, so the assigned agent ids are
                // stored only for those users.
                userLogReader.WriteFeedback();
            }
            else
            {
                writeLog(ExchangerLogLevels.INFO, "No records have been generated for the Webservice execution. No Update needed!");
            }
        }

        /// <summary>
        /// Imports the register's user feedback CSV. Returns false if parsing fails or any row
        /// cannot be updated.
        /// </summary>
        protected override bool UploadFeedbackFileImpl(StreamReader file, out string message)
        {
            bool success = true;
            StringBuilder msg = new StringBuilder(100);
            // create the reader object for feedback importing
            UserLogicReader userLogReader = new UserLogicReader(this, ((ExchangerType)_exchanger).Logic.ToString());

            if (userLogReader.ReadCSVFile(file))
            {
                writeLog(ExchangerLogLevels.INFO, "given input file could be readed correctly, starting further logic!");
                // overwrite imported data
                this._data = userLogReader.ImportedData;

                // een or more rows couldn't be updated...
                if (!userLogReader.WriteFeedback())
                {
                    success = false;
                    // there was one or more errors while import the feedback
                    writeLog(ExchangerLogLevels.WARN, "at least one of the existing rows of the given input csv file caused an error!");
                    msg.AppendLine("at least one of the existing rows of the given input csv file caused an error!");
                }
            }
            else
            {
                success = false;
                // csv reding caused an error...
                writeLog(ExchangerLogLevels.WARN, "error reading the given input file into the csv structure!");
                msg.AppendLine("error reading the given input file into the csv structure!");
            }

            message = msg.ToString();
            return success;
        }
    }
}
