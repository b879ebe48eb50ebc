/*
 * Exports credit-point cancelations for a mandator and, in web-service runs, submits each one
 * through CreditPoint.Storno and collects feedback rows. internalLoadData gets candidate rows from
 * CreditPointLogicWriter and formats each one into _data. It then marks the source row as
 * exported, and takes the formatted row out again if marking fails or throws. For web-service runs
 * it moves the formatted table into _dataError and puts the raw retrieved table back into _data.
 * JobRunImpl then walks those raw rows and removes each cancelled booking's row from _dataError,
 * so rows that stay there were not cancelled by this run. ManualRunImpl turns _data into a CSV
 * file handler, and UploadFeedbackFileImpl parses a returned CSV and writes its feedback.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Veldabex.BizObjects;
using Veldabex.Export;
using Veldabex.Export.Helper;
using Veldabex.BizObjects.Model.Exchangers;
using WELRODOR.Utils;
using PrilaVia.Objects;
using static PrilaVia.Service;
using PrilaVia.Logic.Base;

namespace PrilaVia
{
    /// <summary>
    /// Works on the inherited fields _mandator, _qualificationId, _exchanger, _executionType,
    /// _data, _dataError and _preConditionError; what _data holds changes between the load step and
    /// the job step.
    /// </summary>
    sealed class GdvCreditPointsCancelation : ExchangerBase
    {
        #region constructor

        public GdvCreditPointsCancelation(Mandator mandator, string codeKey, Guid qualificationId)
            : base(mandator, codeKey, qualificationId)
        {}

        #endregion constructor

        #region  protected method
        
        /// <summary>
        /// Builds the export table. A row reaches the output only if AddRowToTable accepts it and
        /// markRowAsExported then succeeds, so the output holds only entries locked for this
        /// execution. Removal always takes the last row of _data, which assumes AddRowToTable
        /// appends its row at the end.
        /// </summary>
        protected override void internalLoadData()
        {
            BaseLogicExporter baseLogic = null;
            DataTable dtCreditPoints = new DataTable();
            bool blnAdded = false;
            
            //load all necessary credit points || stornos / cancelations                
            writeLog(ExchangerBase.ExchangerLogLevels.INFO, "Internal loading of relevant information");
            // The writer is created with true and the qualification id; it is held as
            // BaseLogicExporter, so it is cast back to reach RetrieveCreditPoints.
            baseLogic = new CreditPointLogicWriter(this, true, this._qualificationId);
            dtCreditPoints = ((CreditPointLogicWriter)baseLogic).RetrieveCreditPoints(this._mandator);

            //create internal output structure
            writeLog(ExchangerBase.ExchangerLogLevels.INFO, "Creating data structure for the export");
            // _data gets the writer's empty column layout before any row is added, so it has
            // columns even when no credit points are found.
            this._data = baseLogic.CreateDataStructure();

            // A null or empty result only logs; _data then stays the empty structure and the
            // web-service swap below does not happen.
            if (dtCreditPoints != null && dtCreditPoints.Rows.Count>0)
            {
                //loop through all credit points || stornos / cancelations
                foreach (DataRow row in dtCreditPoints.Rows)
                {
                    // Reset for each row so the catch block knows whether this row's formatted
                    // copy is in _data and has to be taken out again.
                    blnAdded = false;
                    try
                    {
                        if (baseLogic.AddRowToTable(row, this._mandator, this._data))
                        {
                            blnAdded = true;
                            if (!baseLogic.markRowAsExported(row)) //check if row has been marked as exported!
                            {
                                writeLog(ExchangerBase.ExchangerLogLevels.WARN, String.Format("Entry {0} couldn't be locked for this execution. Entry will be removed from current output.", row[0].ToString()));
                                // The Count check keeps RemoveAt off an empty table; when rows
                                // exist, the last one is the row appended in this iteration.
                                if (this._data.Rows.Count > 0)
                                    this._data.Rows.RemoveAt(this._data.Rows.Count - 1);
                            } // endif
                        }
                        else
                        {
                            writeLog(ExchangerBase.ExchangerLogLevels.WARN, String.Format("Entry {0} couldn't be added to the output data structure!", row[0].ToString()));
                        } // endif
                    }
                    catch (Exception ex)
                    {

                        // If the exception came after AddRowToTable succeeded, for example from
                        // markRowAsExported, the appended row is removed so no unlocked entry is
                        // exported. An exception from AddRowToTable itself removes nothing. The
                        // loop then goes on with the next row.
                        if (blnAdded && this._data.Rows.Count>0)
                            this._data.Rows.RemoveAt(this._data.Rows.Count - 1);

                        writeLog(ExchangerBase.ExchangerLogLevels.ERROR, String.Format("Error looping candidates for Export: {0}", ex.ToString()));
                    } //endtry
                }// endfor

                // JobRunImpl reads raw columns such as scorebooking_id from _data and looks up
                // formatted rows by WBD-Buchungs-ID in _dataError, so both tables are kept in
                // these two fields.
                if (this._executionType == ExecutionType.WebService)
                {
                    this.logExporterWebServiceSwap();
                    this._dataError = this._data;
                    this._data = dtCreditPoints; //return bizobject datatable for further webservice processing including updateing the user table with necessary values
                }
            }
            else
            {
                writeLog(ExchangerBase.ExchangerLogLevels.INFO, "no relevant information / data could be found for the selected exchanger");   
            } // endif
        } // endproc

        /// <summary>
        /// Web-service runs depend entirely on GdvHelperMethods.checkWebservicePrecondition, which
        /// sets _preConditionError through its out parameter. CSV runs only require a usable
        /// PartnerId.
        /// </summary>
        protected override bool checkExporterPreconditions(ExecutionType executionType)
        {
            bool tmpResult = true;

            if (executionType == ExecutionType.WebService) //credit point cancelation exporter: updating via WS
            {
                return GdvHelperMethods.checkWebservicePrecondition(this._mandator, out this._preConditionError);                
            } 
            else //credit point cancelation exporter: updating via CSV-File output
            {
                // A null mandator short-circuits before ServiceSettings is touched. A PartnerId of
                // three spaces passes IsNullOrEmpty but fails the Trim check, so it is rejected as
                // missing.
                if (this._mandator == null || String.IsNullOrEmpty(this._mandator.ServiceSettings.PartnerId) || this._mandator.ServiceSettings.PartnerId.Trim().Length == 0)
                {
                    tmpResult = false;
                    this._preConditionError = "Mandator 'PartnerId' is missing or empty and is mandatory for this kind of Exporter";
                }
            } // endif

            return tmpResult;
        } // endproc
        
        /// <summary>
        /// ManualRunImpl
        /// </summary>
        /// <returns>IFileHandler</returns>
        protected override IFileHandler ManualRunImpl(AppUser user)
        {
            // Builds a CSV file handler from whatever _data holds at this point, using the
            // exchanger's Encoding property, and names it with ExportFileName().
            IFileHandler result = null;

            //prepare return csv file manually!
            this.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("preparing output CSV file {0} with encoding CP1252", this.ExportFileName()));
            result = FileHandlerFactory.GetObject(ExportFormat.CSV, this._data, this.Encoding);
            result.FileName = this.ExportFileName();

            // With a drop folder configured, the same stream is also written to a file of the same
            // name in that folder. File.Create replaces any existing file there, and the handler
            // is returned either way.
            if (this._exchanger.HasDropFolder)
            {
                using (FileStream fsReturn = File.Create(Path.Combine(this._exchanger.DropFolder, this.ExportFileName())))
                {
                    // additional drop functionality
                    this.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("writing additionally the output CSV to dropfolder {0}", this._exchanger.DropFolder));
                    result.DataStream.WriteTo(fsReturn);
                }
            } // endif
            
            return result;
        } // endproc

        /// <summary>
        /// JobRunImpl
        /// </summary>        
        protected override void JobRunImpl(AppUser user)
        {
            // Submits every row in _data, which after a web-service load is the raw credit-point
            // table. dtGdvImportFeedback collects one row per successful storno and finally
            // replaces _data.
            CreditPointCancelationLogicReader baseLogic = new CreditPointCancelationLogicReader(this, ((ExchangerType)this._exchanger).Logic.ToString());
            this.writeLog(ExchangerBase.ExchangerLogLevels.INFO, "creating internal data structure for webservice feedback");
            DataTable dtGdvImportFeedback = baseLogic.CreateDataStructure();            
            // _dataError is passed by ref, so the reader may replace or extend it; the Select
            // lookups and AddErrorMessage calls below work on whatever it holds after this call.
            baseLogic.CreateErrorDataStructure(ref this._dataError);

            // A null _data skips the loop, and _data is then set to the empty feedback table with
            // no feedback written.
            if (this._data != null)
            {
                this.writeLog(ExchangerBase.ExchangerLogLevels.INFO, String.Format("calling webservice for cancelation / storno scores #{0}", this._data.Rows.Count.ToString()));

                foreach (DataRow row in this._data.Rows)
                {
                    this.writeLog(ExchangerBase.ExchangerLogLevels.INFO, String.Format("cancelation / storno of single score via webservice execution score_id={0}", row["scorebooking_id"].ToString()));
                    DataRow addRow = null;
                    GdVUserCreditPoint creditPoint = new GdVUserCreditPoint(row);

                    // Only bookings whose contact data loads are considered for storno; the rest
                    // are logged and skipped, and their formatted rows stay in _dataError.
                    if (creditPoint.LoadContactData(this._mandator)) //load necessary data for assignment user <-> organization
                    {
                        string errorMessage = String.Empty;
                        StopWatch sw = new StopWatch();
                      
                        // An empty ExternalId cannot be matched to a formatted row, so the booking
                        // is logged and never sent.
                        if (String.IsNullOrEmpty(creditPoint.ExternalId))
                            this.writeLog(ExchangerBase.ExchangerLogLevels.WARN, String.Format("Error while trying to get reference row for cancelation / storno {0} due of an empty WBD-Buchungs-ID", creditPoint.Id));
                        else
                        {
                            // Finds the formatted row for this booking by its register booking ID.
                            // Quotes are doubled for the Select filter syntax. A booking that the
                            // load step left out of the output has no such row and is not sent.
                            DataRow errorRow = this._dataError.Select("[WBD-Buchungs-ID] = '" + creditPoint.ExternalId.Replace("'", "''") + "'").FirstOrDefault();
                            // This skip writes no log entry.
                            if (errorRow == null)
                                continue;
                            // On failure the error text is attached to the matching row, and that
                            // row stays in _dataError. creditPoint is passed by ref, so Storno may
                            // hand back a different object before it is logged.
                            if (!CreditPoint.Storno(this._mandator.ServiceSettings, ref creditPoint, out errorMessage))
                            {
                                baseLogic.AddErrorMessage(ref errorRow, errorMessage);
                                this.writeLog(ExchangerBase.ExchangerLogLevels.WARN, String.Format("Error while trying to submit cancelation / storno {0} with error {1}", creditPoint.ToString(), errorMessage));
                            }
                            else
                            {
                                // On success the matching row leaves _dataError and the elapsed
                                // time is logged at debug level.
                                sw.EndTick();
                                if (errorRow != null)
                                    this._dataError.Rows.Remove(errorRow);

                                this.writeLog(ExchangerBase.ExchangerLogLevels.DEBUG, String.Format("Storno Score for User with ScoreId {0} via Webservice took {1} ms", creditPoint.Id, sw.TimeTaken));

                                // create dataRow for GdvReturnFile for sucesswfule cancelation / storno
                                addRow = dtGdvImportFeedback.NewRow();
                                // The feedback row pairs the register booking id with the agent id
                                // and internal user id of the cancelled credit point.
                                addRow["WBD-Buchungs-ID"] = creditPoint.ExternalId;
                                addRow["gut beraten-ID"] = creditPoint.AgentId;
                                addRow["Internes Personenkennzeichen"] = creditPoint.UserId;
                                // Kontobeginn is set to DBNull first and is overwritten only when
                                // AccountCreationDate has a value.
                                addRow["Kontobeginn"] = DBNull.Value;
                                if (creditPoint.AccountCreationDate.HasValue)
                                    addRow["Kontobeginn"] = creditPoint.AccountCreationDate.Value;

                                this.writeLog(ExchangerBase.ExchangerLogLevels.WARN, "cancelation / storno submitted successfully adding to internal feedback structure!");
                                dtGdvImportFeedback.Rows.Add(addRow);
                            } //endif
                        } //endif
                    }
                    else
                    {
                        this.writeLog(ExchangerBase.ExchangerLogLevels.WARN, String.Format("Loading Contact Data for the given cancelation / storno couldn't be loaded. Score {0} will be ignored for creation.", creditPoint.Id.ToString()));
                    } //endif                   
                } //endforeach 
            } //endif

            //load created return datatable back into the internal data structure
            this._data = dtGdvImportFeedback;

            // After the swap, _data holds only successful cancelations; WriteFeedback runs only
            // when there is at least one of them.
            if (dtGdvImportFeedback != null && dtGdvImportFeedback.Rows.Count > 0)
            {
                this.writeLog(ExchangerBase.ExchangerLogLevels.INFO, String.Format("Webservice execution created records for updating external cancelation / storno score_id (#{0})", dtGdvImportFeedback.Rows.Count.ToString()));
                baseLogic.WriteFeedback();
            }
            else
                this.writeLog(ExchangerBase.ExchangerLogLevels.INFO, "No records have been generated for the Webservice execution. No Update needed!");

        } // endproc

        /// <summary>
        /// Parses a returned CSV with the cancelation reader and applies it through WriteFeedback.
        /// The result is false if parsing fails or WriteFeedback reports false. message gets one
        /// line for that failure kind and stays empty on success. A parse failure leaves _data as
        /// it was.
        /// </summary>
        protected override bool UploadFeedbackFileImpl(StreamReader file, out string message)
        {
            bool result = true;
            StringBuilder messageBuilder = new StringBuilder(100);

            // initialize logic reader
            CreditPointCancelationLogicReader baseLogic = new CreditPointCancelationLogicReader(this, ((ExchangerType)this._exchanger).Logic.ToString());

            if (baseLogic.ReadCSVFile(file))
            {
                this.writeLog(ExchangerBase.ExchangerLogLevels.INFO, "given input file could be readed correctly, starting further logic!");
                // _data takes the parsed rows before WriteFeedback runs, so it reflects the
                // uploaded file even when writing partly fails.
                this._data = baseLogic.ImportedData;
                if (!baseLogic.WriteFeedback()) // reading input file into the credit point / cancelation updater!
                {
                    result = false;
                    this.writeLog(ExchangerBase.ExchangerLogLevels.WARN, "PARTIALLY SUCCEEDED: At least one of the existing rows of the given input CSV file caused an error!");
                    messageBuilder.AppendLine("PARTIALLY SUCCEEDED: At least one of the existing rows of the given input CSV file caused an error!");
                }

            }
            else
            {
                result = false;
                this.writeLog(ExchangerBase.ExchangerLogLevels.WARN, "INVALID CSV STRUCTURE: Error reading the given input file into the predefined CSV structure!");
                messageBuilder.AppendLine("INVALID CSV STRUCTURE: Error reading the given input file into the predefined CSV structure!");
            } //endif

            message = messageBuilder.ToString();
            return result;
        } // endproc

        #endregion protected method
    } // endclass
} // endnamespace
