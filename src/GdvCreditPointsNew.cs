/*
 * Exports credit point bookings of a mandator, either as a CSV file or by submitting them one at a
 * time to a web service. internalLoadData fetches the bookings through the writer logic, formats
 * each one into _data and marks it as exported, dropping any row that cannot be marked. For web
 * service runs the formatted rows then move to _dataError and _data holds the raw rows. JobRunImpl
 * submits those raw rows, removes each booking's error row on success and collects the created ids
 * into a new _data before writing feedback. ManualRunImpl turns _data into a CSV handler, while
 * UploadFeedbackFileImpl reads a returned CSV and writes its feedback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using PrilaVia.Logic.Base;
using PrilaVia.Objects;
using static PrilaVia.Service;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Export;
using Veldabex.Export.Helper;

namespace PrilaVia
{
    internal sealed class GdvCreditPointsNew : ExchangerBase
    {
        public GdvCreditPointsNew(Mandator mandator, string codeKey, Guid qualificationId)
            : base(mandator, codeKey, qualificationId)
        { }

        protected override void internalLoadData()
        {
            BaseLogicExporter creditLogExporter = null;

            DataTable creditPoints = new DataTable();
            // Set once AddRowToTable has appended the current row, so the catch block removes a
            // row only when one was added for this source row; it is reset at the start of every
            // iteration.
            bool rowOk = false;

            writeLog(ExchangerLogLevels.INFO, "Internal loading of relevant information");
            // default ermitteln
            creditLogExporter = new CreditPointLogicWriter(this, false, this._qualificationId);
            // The cast is needed because RetrieveCreditPoints belongs to the credit point writer,
            // not to the base exporter; the result may be null or empty, which the check below
            // handles.
            creditPoints = ((CreditPointLogicWriter)creditLogExporter).RetrieveCreditPoints(_mandator);
            writeLog(ExchangerLogLevels.INFO, "Creating data structure for the export");
            // The output structure is created before the emptiness check, so with no bookings
            // _data is still an empty table with the export columns rather than null.
            _data = creditLogExporter.CreateDataStructure();

            if (creditPoints != null && creditPoints.Rows.Count > 0)
            {
                foreach (DataRow row in creditPoints.Rows)
                {
                    rowOk = false;

                    try
                    {
                        if (creditLogExporter.AddRowToTable(row, _mandator, this._data))
                        {
                            rowOk = true;
                            // A row is kept only if it can also be marked as exported; the removal
                            // below relies on the row just added being the last row of _data.
                            if (!creditLogExporter.markRowAsExported(row))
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
                        // The append is undone only if it happened. If AddRowToTable itself threw,
                        // rowOk is still false and the previously added row stays.
                        if (rowOk && _data.Rows.Count > 0)
                            _data.Rows.RemoveAt(_data.Rows.Count - 1);
                        writeLog(ExchangerLogLevels.ERROR, String.Format("Error looping candidates for Export: {0}", ex.ToString()));
                    }
                }

                // For web service runs the formatted rows become _dataError, one per booking to
                // send, and _data reverts to the raw retrieved rows, whose scorebooking_id column
                // JobRunImpl reads. Without bookings no swap happens and _data stays the empty
                // export structure.
                if (this._executionType == ExecutionType.WebService)
                {
                    // - backup data structure in _dataError structure -> will be created on feedback file while importing data for determine no lock
                    logExporterWebServiceSwap();
                    _dataError = _data;
                    _data = creditPoints;
                }
            }
            else
            {
                writeLog(ExchangerLogLevels.INFO, "no relevant information / data could be found for the selected exchanger");
            }
        }

        /// <summary>
        /// For web service runs the helper decides and fills _preConditionError. Otherwise the
        /// mandator must exist and carry a PartnerId that is not blank; for example, a PartnerId of
        /// three spaces passes IsNullOrEmpty but fails the Trim check.
        /// </summary>
        protected override bool checkExporterPreconditions(ExecutionType executionType)
        {
            bool retVal = true;

            if (executionType == ExecutionType.WebService)
            {
                return GdvHelperMethods.checkWebservicePrecondition(_mandator, out _preConditionError);
            }
            else 
            {
                if ( this._mandator == null || String.IsNullOrEmpty(this._mandator.ServiceSettings.PartnerId) || this._mandator.ServiceSettings.PartnerId.Trim().Length == 0)
                {
                    retVal = false;
                    this._preConditionError = "Mandator 'PartnerId' is missing or empty and is mandatory for this kind of Exporter";
                }
            }

            return retVal;
        }

        /// <summary>
        /// Builds the CSV handler from _data as left by internalLoadData. When the exchanger has a
        /// drop folder, it also writes the same content to a file with the export file name there;
        /// the handler is returned either way.
        /// </summary>
        protected override IFileHandler ManualRunImpl(AppUser user)
        {
            IFileHandler writer = null;

            writeLog(ExchangerLogLevels.INFO, string.Format("preparing output CSV file {0} with encoding CP1252", ExportFileName()));

            writer = FileHandlerFactory.GetObject(ExportFormat.CSV, _data, Encoding);
            writer.FileName = this.ExportFileName();

            if (_exchanger.HasDropFolder)
            {
                // File.Create overwrites an existing file of the same name in the drop folder, and
                // the using block closes it after the copy.
                using (FileStream file = File.Create(Path.Combine(this._exchanger.DropFolder, ExportFileName())))
                {
                    writeLog(ExchangerLogLevels.INFO, string.Format("writing additionally the output CSV to dropfolder {0}", this._exchanger.DropFolder));
                    writer.DataStream.WriteTo(file);
                }
            }

            return writer;
        }

        /// <summary>
        /// Expects _data to hold the raw booking rows from the web service swap. Each booking is
        /// submitted separately, and a failure for one booking only records an error for it before
        /// moving on to the next.
        /// </summary>
        protected override void JobRunImpl(AppUser user)
        {
            // jobrun behaviour
            CreditPointLogicReader creditLogReader = new CreditPointLogicReader(this, ((ExchangerType)_exchanger).Logic.ToString());

            // attention: data stream contains the scorebooking structure -> the column names differs from webservice response and the internal needs
            writeLog(ExchangerLogLevels.INFO, "creating internal data structure for webservice feedback");
            // Separate table for the successful submissions; it replaces _data after the loop, so
            // _data ends up holding only the created bookings.
            DataTable data = creditLogReader.CreateDataStructure();
            // create the _dataError structure for all rows of the scorebooking structure to easier find for the feedback file!
            creditLogReader.CreateErrorDataStructure(ref this._dataError);

            if (_data != null)
            {
                writeLog(ExchangerLogLevels.INFO, String.Format("calling webservice for creating scores #{0}", _data.Rows.Count.ToString()));

                foreach (DataRow row in _data.Rows)
                {
                    writeLog(ExchangerLogLevels.INFO, String.Format("creating single score via webservice execution score_id={0}", row["scorebooking_id"].ToString()));
                    DataRow outputRow = null;
                    // create the user object
                    GdVUserCreditPoint tmpCreditPoints = new GdVUserCreditPoint(row);

                    // Bookings whose contact data cannot be loaded are skipped without touching
                    // _dataError, so their error row stays in place.
                    if (tmpCreditPoints.LoadContactData(this._mandator))
                    {
                        string message = String.Empty;
                        StopWatch swTimer = new StopWatch();
                        // A booking that the load step left out of the output (no register id,
                        // not lockable) has no row in _dataError and is not sent.
                        DataRow errorRow = this._dataError.Select("[interne Buchungs-ID] = '" + tmpCreditPoints.ExportId.ToString() + "'").FirstOrDefault();
                        if (errorRow == null)
                            continue;

                        // On failure the service message is attached to the error row, which stays
                        // in _dataError. On success that row is removed, and tmpCreditPoints,
                        // passed by ref, supplies the ids for the feedback row.
                        if (!CreditPoint.Create(_mandator.ServiceSettings, ref tmpCreditPoints, out message))
                        {
                            // error while creating the point
                            creditLogReader.AddErrorMessage(ref errorRow, message);
                            writeLog(ExchangerLogLevels.WARN, String.Format("Error while trying to submit New score {0} with error {1}", 
                                                                            tmpCreditPoints.ToString(), message));
                        }
                        else
                        {
                            // The timer started after the contact data loaded, so the logged time
                            // covers the error lookup and the service call.
                            swTimer.EndTick();

                            // delete this row in the error data set - we only need one entry for each user, row remove will be needed for easier select statement in bottom of loop
                            if (errorRow != null)
                                this._dataError.Rows.Remove(errorRow);

                            // some debugging information
                            writeLog(ExchangerLogLevels.DEBUG, String.Format("Creating Score for User with ScoreId {0} via Webservice took {1} ms", 
                                                                            tmpCreditPoints.Id, swTimer.TimeTaken));
                            // create a new row in internal structure for webservice output (e.g. needed for userexporter)
                            outputRow = data.NewRow();
                            // fill the internal structure
                            outputRow["WBDBuchungsId"] = tmpCreditPoints.ExternalId;
                            outputRow["gutberatenId"] = tmpCreditPoints.AgentId;
                            outputRow["Internes Personenkennzeichen"] = tmpCreditPoints.UserId;
                            outputRow["interne BuchungsID"] = tmpCreditPoints.ExportId; // this is the score.id, would be the scorebooking_id directly
                            // Kontobeginn defaults to DBNull and is set only when the account
                            // creation date is known.
                            outputRow["Kontobeginn"] = DBNull.Value;
                            if (tmpCreditPoints.AccountCreationDate.HasValue)
                                outputRow["Kontobeginn"] = tmpCreditPoints.AccountCreationDate.Value;
                            writeLog(ExchangerLogLevels.WARN, "score created successfully adding to internal feedback structure!");
                            // add this row to internal data structure
                            data.Rows.Add(outputRow);
                        }
                    }
                    else
                    {
                        // Contact couldn't be loaded --> ignore this given score for the user!
                        writeLog(ExchangerLogLevels.WARN, String.Format("Loading Contact Data for the given score couldn't be loaded. Score {0} will be ignored for creation.", tmpCreditPoints.Id.ToString()));
                    }
                }
            }

            // overwrite global data collector 
            _data = data;
            // create the data structure for webservice result feedback...
            if (data != null && data.Rows.Count > 0)
            {
                // Feedback is written only when at least one booking was created; otherwise _data
                // is left as an empty table.
                writeLog(ExchangerLogLevels.INFO, String.Format("Webservice execution created records for updating external score_id (#{0})", data.Rows.Count.ToString()));
                creditLogReader.WriteFeedback();
            }
            else
            {
                writeLog(ExchangerLogLevels.INFO, "No records have been generated for the Webservice execution. No Update needed!");
            }
        }

        /// <summary>
        /// Returns true only when the CSV can be read and its feedback written; message collects
        /// one line per problem and is empty on success.
        /// </summary>
        protected override bool UploadFeedbackFileImpl(StreamReader file, out string message)
        {
            bool success = true;
            StringBuilder msg = new StringBuilder(100);
            // create the reader object for feedback importing
            CreditPointLogicReader creditLogReader = new CreditPointLogicReader(this, ((ExchangerType)_exchanger).Logic.ToString());

            // On a read failure _data is left unchanged and no feedback is written.
            if (creditLogReader.ReadCSVFile(file))
            {
                writeLog(ExchangerLogLevels.INFO, "given input file could be readed correctly, starting further logic!");
                // overwrite imported data
                this._data = creditLogReader.ImportedData;

                // een or more rows couldn't be updated...
                if (!creditLogReader.WriteFeedback())
                {
                    success = false;
                    // there was one or more errors while import the feedback
                    writeLog(ExchangerLogLevels.WARN, "PARTIALLY SUCCEEDED: At least one of the existing rows of the given input CSV file caused an error!");
                    msg.AppendLine("PARTIALLY SUCCEEDED: At least one of the existing rows of the given input CSV file caused an error!");
                }
            }
            else
            {
                success = false;
                // csv reding caused an error...
                writeLog(ExchangerLogLevels.WARN, "INVALID CSV STRUCTURE: Error reading the given input file into the predefined CSV structure!");
                msg.AppendLine("INVALID CSV STRUCTURE: Error reading the given input file into the predefined CSV structure!");
            }

            message = msg.ToString();
            return success;
        }
    }
}
