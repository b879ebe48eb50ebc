/*
 * Loads credit-point scores from the web service for users returned by GetUsersWithVVID and writes
 * them back through CreditPointImportReader. In web-service runs, internalLoadData calls
 * CreditPoint.Retrieve once for each user with a valid register number. It maps each returned
 * booking into the reader's column layout, taking person fields from the response's first table
 * and booking fields from its second. JobRunImpl then passes that table to WriteFeedback. For
 * manual uploads, UploadFeedbackFileImpl parses a CSV and writes it through the same reader, while
 * ManualRunImpl produces no file.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using Veldabex.BizObjects;
using Veldabex.Export;
using Veldabex.Export.Helper;
using Veldabex.BizObjects.Model.Exchangers;
using WELRODOR.Utils;
using PrilaVia.Objects;
using System.IO.Compression;
using System.Xml.Serialization;
using static PrilaVia.Service;
using PrilaVia.Logic.Base;

namespace PrilaVia
{
    /// <summary>
    /// _data carries the mapped score rows from internalLoadData to JobRunImpl, or the parsed CSV
    /// rows after an upload.
    /// </summary>
    class GdvCreditPointsImport : ExchangerBase
    {
        #region constructor

        public GdvCreditPointsImport(Mandator mandator, string codeKey, Guid qualificationId)
            : base(mandator, codeKey, qualificationId)
        {}

        #endregion constructor

        #region  protected method
        
        protected override void internalLoadData()
        {
            // Only web-service runs load anything; for other execution types the method does
            // nothing and _data keeps its previous value.
            if (this._executionType == ExecutionType.WebService)
            {
                string errorMessage = string.Empty;
                DataSet dtScoreRetrieve = null;
                DataTable dtReturn = null;
                // dtReturn is the reader's empty column layout; the bookings of every valid user
                // are appended to this one table.
                dtReturn = (new CreditPointImportReader(this, ((ExchangerType)this._exchanger).Logic.ToString()).CreateDataStructure());

                // The qualification and the exchanger's MaxRecords setting are passed to the user
                // query.
                DataTable dtUsers = Veldabex.BizObjects.BOUser.GDV.GetUsersWithVVID(this._mandator, this.QualificationId, this.Exchanger.MaxRecords);
                if (dtUsers == null || dtUsers.Rows.Count == 0)
                {
                    this.writeLog(ExchangerBase.ExchangerLogLevels.INFO, String.Format("There were no users found with VVID for retrieving scores via Webservice"));
                }
                else{
                    foreach (DataRow row in dtUsers.Rows)
                    {                        
                        string userVVID = string.Empty;
                        // Users with a null registernumber are skipped without a log entry.
                        if (row["registernumber"] != DBNull.Value)
                        {
                            userVVID = row["registernumber"].ToString();
                            // An invalid number is logged and skipped before any service call is
                            // made for it.
                            if (!GdVUser.IsValidAgentId(userVVID))
                            {
                                this.writeLog(ExchangerBase.ExchangerLogLevels.WARN, String.Format("The given VVID '{0}' is not in the required Structure (XXXXXXXX-XXXXXX-XX as digits) for executing the Webservice retrieving scores!", userVVID));
                                continue;
                            }

                            // Exceptions are caught per user, so a failing call or a malformed
                            // response only logs an error and the loop moves to the next user.
                            // Rows already added for that user before the exception stay in
                            // dtReturn.
                            try
                            {
                                StopWatch sw = new StopWatch();

                                // On success the DataSet is read with table 0 as person data and
                                // table 1 as booking rows, as the indexing below shows.
                                if (!CreditPoint.Retrieve(this._mandator.ServiceSettings, userVVID, out dtScoreRetrieve, out errorMessage))
                                {
                                    this.writeLog(ExchangerBase.ExchangerLogLevels.WARN, String.Format("Error while trying to retrieve scores from GDV with error {0}", errorMessage));
                                    // A failed call clears _data, but the assignment after the
                                    // loop sets it to dtReturn again, so the other users' results
                                    // survive.
                                    this._data = null;
                                    continue;
                                }

                                sw.EndTick();
                                this.writeLog(ExchangerBase.ExchangerLogLevels.DEBUG, String.Format("Retrieving Scores for User {0} via Webservice took {1} ms", userVVID, sw.TimeTaken));

                                sw = new StopWatch();

                                // With fewer than two tables there are no booking rows, so the
                                // user adds nothing, though the timing is still logged.
                                if (dtScoreRetrieve.Tables.Count > 1)
                                {
                                    foreach (DataRow scoreRow in dtScoreRetrieve.Tables[1].Rows)
                                    {
                                        DataRow addRow = dtReturn.NewRow();
                                        addRow["gut beraten-ID"] = scoreRow["gutberatenId"];
                                        // Vorname, Nachname and Geburtsdatum, and Buchungszeitraum
                                        // further down, get fixed placeholders (N/A and the
                                        // current time) instead of response values.
                                        addRow["Vorname"] = "N/A";
                                        addRow["Nachname"] = "N/A";
                                        addRow["Geburtsdatum"] = DateTime.Now;
                                        addRow["WBD-Buchungs-ID"] = scoreRow["WBDBuchungsId"];
                                        addRow["Interne Buchungs-ID"] = scoreRow["InterneBuchungsId"];
                                        addRow["Name der Bildungsmaßnahme"] = scoreRow["NameBildungsmassnahme"];
                                        addRow["Bildungszeit in minuten"] = scoreRow["Bildungszeit"];
                                        addRow["Startdatum"] = scoreRow["SeminarDatumVon"];
                                        addRow["Enddatum"] = scoreRow["SeminarDatumBis"];

                                        // Codes 001, 003, 004, 005 and 006 map to their own
                                        // mandator resource strings. Any other code, such as 002
                                        // or an empty value, falls to the Single resource.
                                        switch (scoreRow["Lernform"].ToString())
                                        {
                                            case "001":
                                                addRow["Lernform"] = this._mandator.ResourceString("General.Lists.LearningType.Presence");
                                                break;
                                            case "003":
                                                addRow["Lernform"] = this._mandator.ResourceString("General.Lists.LearningType.BlendedLearning");
                                                break;
                                            case "004":
                                                addRow["Lernform"] = this._mandator.ResourceString("General.Lists.LearningType.GuidedELearning");
                                                break;
                                            case "005":
                                                addRow["Lernform"] = this._mandator.ResourceString("General.Lists.LearningType.SelfDirectedElearning");
                                                break;
                                            case "006":
                                                addRow["Lernform"] = this._mandator.ResourceString("General.Lists.LearningType.LearningAtWorkplace");
                                                break;
                                            default:
                                                addRow["Lernform"] = this._mandator.ResourceString("General.Lists.LearningType.Single");
                                                break;
                                        }

                                        // Maps the same way but not in numeric order: 004 gives
                                        // Insurance6Business and 005 gives Insurance4. Every
                                        // unlisted code, such as 001, gives Insurance1.
                                        switch (scoreRow["LernInhalt"].ToString())
                                        {
                                            case "002":
                                                addRow["Lerninhalt"] = this._mandator.ResourceString("General.Lists.LearningContent.Insurance2");
                                                break;
                                            case "003":
                                                addRow["Lerninhalt"] = this._mandator.ResourceString("General.Lists.LearningContent.Insurance3");
                                                break;
                                            case "005":
                                                addRow["Lerninhalt"] = this._mandator.ResourceString("General.Lists.LearningContent.Insurance4");
                                                break;
                                            case "006":
                                                addRow["Lerninhalt"] = this._mandator.ResourceString("General.Lists.LearningContent.Insurance5General");
                                                break;
                                            case "004":
                                                addRow["Lerninhalt"] = this._mandator.ResourceString("General.Lists.LearningContent.Insurance6Business");
                                                break;
                                            case "007":
                                                addRow["Lerninhalt"] = this._mandator.ResourceString("General.Lists.LearningContent.Consulting");
                                                break;
                                            default:
                                                addRow["Lerninhalt"] = this._mandator.ResourceString("General.Lists.LearningContent.Insurance1");
                                                break;
                                        }

                                        addRow["Buchungszeitraum"] = "N/A";
                                        addRow["Anleger Nutzer-ID"] = scoreRow["AnlegerNutzerId"];
                                        addRow["Buchende Organisations-ID"] = scoreRow["BuchendeOrganisationsId"];
                                        addRow["Buchungsdatum"] = scoreRow["BuchungsDatum"];

                                        // Korrekturbuchung and Storniert are copied as they arrive
                                        // from the response.
                                        addRow["Korrekturbuchung"] = scoreRow["Korrekturbuchung"];
                                        addRow["Storniert"] = scoreRow["Storniert"];
                                        // Compares the text form in lower case: a boolean true
                                        // prints as True, which becomes true and matches. Any
                                        // other value leaves the three storno columns empty.
                                        if (addRow["Storniert"].ToString().ToLower().Equals("true"))
                                        {
                                            addRow["Storno Nutzer-ID"] = scoreRow["StornoNutzerId"];
                                            addRow["Storno Organisations-ID"] = scoreRow["StornoOrganisationsId"];
                                            addRow["Stornodatum"] = scoreRow["StornoDatum"];
                                            // The cancelling organisation's name is optional in
                                            // the response, as OrganisationsName below.
                                            if (scoreRow.Table.Columns.Contains("StornoOrganisationsName"))
                                                addRow["Storno-OrganisationsName"] = scoreRow["StornoOrganisationsName"];
                                        }

                                        // Person data comes from the first row of table 0 and is
                                        // the same for every booking of this user. The V40
                                        // structure names the qualification start Kontobeginn.
                                        addRow["Internes Personenkennzeichen"] = dtScoreRetrieve.Tables[0].Rows[0]["InternesPersonenkennzeichen"];
                                        // If table 0 has no rows, Rows[0] throws, and the catch
                                        // then drops this user's remaining bookings.
                                        addRow["Kontobeginn"] = dtScoreRetrieve.Tables[0].Rows[0]["BeginnErsteZertifizierungsperiode"];

                                        // OrganisationsName is copied only when the response table
                                        // has that column, so responses without it still map.
                                        if (scoreRow.Table.Columns.Contains("OrganisationsName"))
                                            addRow["OrganisationsName"] = scoreRow["OrganisationsName"];

                                        dtReturn.Rows.Add(addRow);
                                    }
                                }
                                sw.EndTick();

                                this.writeLog(ExchangerBase.ExchangerLogLevels.DEBUG, String.Format("Building Scoreentries for the User {0} internally took {1} ms", userVVID, sw.TimeTaken));
                            }
                            catch (Exception ex)
                            {
                                this.writeLog(ExchangerBase.ExchangerLogLevels.ERROR, String.Format("An error occured during Webservice call for User {0}: {1}", userVVID, ex));
                            }
                        } // endif - hasRegistrationNumber
                    } //endforeach
                } //endif 

                // Assigned once after all users, including when none were found; _data is then an
                // empty table with the reader's columns.
                this._data = dtReturn;
            } //endif
        } // enproc

        protected override bool checkExporterPreconditions(ExecutionType executionType)
        {
            // Non-web-service runs always pass; web-service runs pass only if
            // checkWebservicePrecondition does, and that call also sets _preConditionError.
            return executionType != ExecutionType.WebService || GdvHelperMethods.checkWebservicePrecondition(this._mandator, out this._preConditionError); //only potential webservice has preconditions!                        
        } // endproc
        
        /// <summary>
        /// ManualRunImpl - Not implemented
        /// </summary>
        /// <returns>IFileHandler</returns>
        protected override IFileHandler ManualRunImpl(AppUser user)
        {
           return null; //no output file generation since only feedback is possible!
        } // endproc

        /// <summary>
        /// JobRunImpl
        /// </summary>
        protected override void JobRunImpl(AppUser user)
        {
            
            // Passes _data to WriteFeedback explicitly, unlike the upload path, which calls the
            // overload without arguments after ReadCSVFile. A false result only logs a warning.
            CreditPointImportReader baseLogic = new CreditPointImportReader(this, ((ExchangerType)this._exchanger).Logic.ToString());
            if (!baseLogic.WriteFeedback(this._data))
                this.writeLog(ExchangerBase.ExchangerLogLevels.WARN, "at least one of the existing rows of the given input webservice DataTable caused an error!");
                
        } // endproc

        /// <summary>
        /// Parses an uploaded CSV with the import reader and writes it through WriteFeedback. The
        /// result is false on a parse failure or when WriteFeedback reports false, and message gets
        /// one line for each of these.
        /// </summary>
        protected override bool UploadFeedbackFileImpl(StreamReader file, out string message)
        {
            bool result = true;
            StringBuilder messageBuilder = new StringBuilder(100);

            // initialize logic reader
            CreditPointImportReader baseLogic = new CreditPointImportReader(this, ((ExchangerType)this._exchanger).Logic.ToString());

            if (baseLogic.ReadCSVFile(file))
            {
                this.writeLog(ExchangerBase.ExchangerLogLevels.INFO, "given input file could be readed correctly, starting further logic!");
                // _data takes the parsed rows before writing, so it reflects the uploaded file
                // even when some rows fail.
                this._data = baseLogic.ImportedData;
                if (!baseLogic.WriteFeedback()) // reading input file into the credit point updater!
                {
                    result = false;
                    this.writeLog(ExchangerBase.ExchangerLogLevels.WARN, "PARTIALLY SUCCEEDED: At least one of the existing rows of the given input CSV file caused an error!");
                    messageBuilder.AppendLine("PARTIALLY SUCCEEDED: At least one of the existing rows of the given input CSV file caused an error!");
                }
            }
            else
            {
                // On a parse failure, Clear removes the rows of the previous _data but keeps its
                // columns, so a failed upload leaves an empty table.
                if (this._data != null)
                    this._data.Clear();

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
