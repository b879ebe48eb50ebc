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
using System.Data.SqlTypes;

namespace PrilaVia
{
    internal sealed class GdvUsersChanged : ExchangerBase
    {
        // cst
        public GdvUsersChanged(Mandator mandator, string codeKey, Guid qualificationId)
            : base(mandator, codeKey, qualificationId)
        { }

        #region overriden methods

        /// <summary>
        /// Selects users changed since the earlier of the last new-user job run and the last
        /// new-user export, so changes after the older run are not skipped.
        /// </summary>
        protected override void internalLoadData()
        {
            BaseLogicExporter userExporter = null;
            
            DataTable users = new DataTable();
            bool rowOk = false;

            DateTime? dateExecution = null;
            // exchanger last executions (Job and User Data Exporter)
            DateTime? lastExecutionJob = null;
            DateTime? lastExecutionUser = null;

            writeLog(ExchangerLogLevels.INFO, "Internal loading of relevant information");
            // determine filter date for last exporter executions - we could also use the created entries?
            lastExecutionJob = _exchanger.LastExecution(this._qualificationId, ExchangerType.ExchangeLogic.GDVJOBUSERSNEW.ToString());
            lastExecutionUser = _exchanger.LastExecution(this._qualificationId, ExchangerType.ExchangeLogic.GDVUSERSNEW.ToString());

            // When only one of the two runs has a date, that date is used; when both do, the older
            // one is used.
            if (lastExecutionJob.HasValue && !lastExecutionUser.HasValue)
                dateExecution = lastExecutionJob;
            if (lastExecutionUser.HasValue && !lastExecutionJob.HasValue)
                dateExecution = lastExecutionUser;
            if (lastExecutionJob.HasValue && lastExecutionUser.HasValue)
            {
                if (lastExecutionJob.Value < lastExecutionUser.Value)
                    dateExecution = lastExecutionJob;
                else
                    dateExecution = lastExecutionUser;
            }
            // no dates found for the last executions - we simulate a minDate value...
            if (!dateExecution.HasValue)
            {
                // SqlDateTime.MinValue (1753-01-01) is used instead of DateTime.MinValue, which
                // SQL Server datetime cannot store; with no earlier run, every user counts as
                // changed.
                dateExecution = SqlDateTime.MinValue.Value;
            }

            // default ermitteln
            userExporter = new UserLogicWriter(this, false, this._qualificationId, dateExecution);

            // retrieve all users -> we don't need the paramOnlyUsersWithScores parameter, because we create null scores for all users
            users = ((UserLogicWriter)userExporter).RetrieveUsers(_mandator, false);

            writeLog(ExchangerLogLevels.INFO, "Creating data structure for the export");
            _data = userExporter.CreateDataStructure();

            if (users != null && users.Rows.Count > 0)
            {
                foreach (DataRow row in users.Rows)
                {
                    rowOk = false;

                    try
                    {
                        if (userExporter.AddRowToTable(row, _mandator, this._data))
                        {
                            rowOk = true;
                            // An entry that cannot be locked is dropped from this run's output.
                            // The last row is removed because AddRowToTable appended it.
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
                        // Only undoes the append when it happened in this iteration.
                        if (rowOk && _data.Rows.Count > 0)
                            _data.Rows.RemoveAt(_data.Rows.Count - 1);
                        writeLog(ExchangerLogLevels.ERROR, String.Format("Error looping candidates for Export: {0}", ex.ToString()));
                    }
                }

                // The web service path iterates the raw user rows, and the formatted rows serve as
                // the per-user error list of the users to send.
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
                // A null mandator is caught before PartnerId is read. Blank or whitespace-only ids
                // are rejected.
                if (this._mandator == null || String.IsNullOrEmpty(this._mandator.ServiceSettings.PartnerId) ||
                     this._mandator.ServiceSettings.PartnerId.Trim().Length == 0)
                {
                    retVal = false;
                    this._preConditionError = "Mandator 'companyId' is missing or empty and is mandatory for this kind of Exporter";
                }
            }

            return retVal;
        }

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
        /// Sends each changed user as an edit. Unlike the new-user exporter, no feedback is written
        /// and _data ends up as an empty structure.
        /// </summary>
        protected override void JobRunImpl(AppUser user)
        {
            // jobrun behaviour
            UserLogicReader userLogReader = new UserLogicReader(this, ((ExchangerType)_exchanger).Logic.ToString());

            writeLog(ExchangerLogLevels.INFO, "creating internal data structure for webservice feedback");
            DataTable data = userLogReader.CreateDataStructure();
            // create the _dataError structure for all rows of the user structure to easier find for the feedback file!
            userLogReader.CreateErrorDataStructure(ref this._dataError);

            if (_data != null)
            {
                writeLog(ExchangerLogLevels.INFO, String.Format("calling webservice for creating users #{0}", _data.Rows.Count.ToString()));

                foreach (DataRow row in _data.Rows)
                {
                    writeLog(ExchangerLogLevels.INFO, String.Format("Updating single user via webservice execution intUserCn={0}", row["intUserCn"].ToString()));
                    // create the user object
                    GdVUser tmpUser = new GdVUser(row);
                    // attention: no undefined rows possible - all there user are exported before with changes only!

                    if (tmpUser.loadExtendedData(this._mandator))
                    {
                        string message = String.Empty;
                        StopWatch swTimer = new StopWatch();
                        // A user that the load step left out of the output (not lockable, or not
                        // added) has no row in _dataError keyed by user id and is not sent.
                        DataRow errorRow = this._dataError.Select("[Internes Personenkennzeichen] = '" + tmpUser.UserId.ToString() + "'").FirstOrDefault();
                        if (errorRow == null)
                            continue;

                        // Rows still left in _dataError after the loop are the users whose edit
                        // failed.
                        if (!User.Edit(_mandator.ServiceSettings, ref tmpUser, out message))
                        {
                            // error while creating the user - AddErrorMessage is second approach - the first approach removes this row in error data structure!
                            userLogReader.AddErrorMessage(ref errorRow, message);
                            writeLog(ExchangerLogLevels.WARN, String.Format("Error while trying to submit Changed User {0} with error {1}", 
                                                                            tmpUser.ToString(), message));
                        }
                        else
                        {
                            swTimer.EndTick();

                            // delete this row in the error data set - we only need one entry for each user, row remove will be needed for easier select statement in bottom of loop
                            if (errorRow != null)
                                this._dataError.Rows.Remove(errorRow);

                            // some debugging information
                            writeLog(ExchangerLogLevels.DEBUG, String.Format("Updating / Edit User {0} via Webservice took {1} ms", 
                                                                            tmpUser.UserId, swTimer.TimeTaken));
                            writeLog(ExchangerLogLevels.WARN, "user updated successfully!");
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
        }

        /// <summary>
        /// Changed users have no feedback file, so this always returns false with an explanatory
        /// message.
        /// </summary>
        protected override bool UploadFeedbackFileImpl(StreamReader file, out string message)
        {
            bool success = false;
            StringBuilder msg = new StringBuilder(100);

            msg.AppendLine("BRIVOVIK User Changed doesn't need any kind of feedback checking or writing back to VIVERSA!");
            message = msg.ToString();
            return success;
        }
        #endregion
    }
}
