using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.Core.Enums;
using static Veldabex.BizObjects.Mandator;
using Veldabex.BizObjects;
using Galvanix.Scorm.Lmslib.Activity;
using WELRODOR.Utils;
using System.Linq;

namespace PrilaVia
{
    /// <summary>
    /// Importer for the education time (credit point) records
    /// </summary>
    class CreditPointImportReader : BaseLogicImporter
    {
        /// <summary>
        /// ItemVersion for exchanger Importer
        /// </summary>
        private const int ITEMVERSION = 1;

        /// <summary>
        /// Item type
        /// </summary>
        private const Veldabex.Core.Enums.ItemType IMPORTITEM = ItemType.UnknownScoreableItem;

        /// <summary>
        /// Identify the maximum period for the imported education time before the current date.
        /// </summary>
        private int _ignoreAfterYears;

        /// <summary>
        /// Learning Types available for the selected mandator.
        /// </summary>
        private Dictionary<string, LearningType> _learningTypes = new Dictionary<string, LearningType>();

        /// <summary>
        /// Learning Contents available for the selected mandator.
        /// </summary>
        private Dictionary<string, string> _learningContents = new Dictionary<string, string>();

        /// <summary>
        /// Mapping of the logical field names to the column indexes
        /// </summary>
        private Dictionary<string, int> _colMapping = new Dictionary<string, int>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="baseObject">All data from the base object (exchanger, etc.)</param>
        public CreditPointImportReader(ExchangerBase baseObject, string exchangerLogic) : base(baseObject, exchangerLogic)
        {
            //Exeptional: First line is load line and not structure
            _ignoreHeader = true;

            CreateDefaultColumnMapping();
            PrepareLearningTypes();
            // A missing mapping is only logged as FATAL; construction continues. Later, every
            // learning type resolves to -1 and rows without learning content are booked as manual
            // scores.
            if (_learningTypes.Count == 0)
            {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.FATAL, "Error collecting the LearningTypes from Database!");
            }

            PrepareLearningContents();
            // An empty content mapping is also only logged. Afterwards, any row with a learning
            // content value throws in the lookup and is skipped.
            if (_learningContents.Count == 0)
            {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.FATAL,
                    string.Format("Error collecting the LearningContents from Mandator {0}!", _baseObject.ExecutedUser.Mandator.Name));
            }

            // The attribute value is cast with (int), so it must already be stored as a boxed int.
            // A boxed string or long throws InvalidCastException here, during construction.
            _ignoreAfterYears = (_baseObject.Exchanger.Attributes.ContainsKey("ignoreEducationTimeOlderThan")) ? (int)(_baseObject.Exchanger.Attributes["ignoreEducationTimeOlderThan"]) : -1;
        }

        /// <summary>
        /// Validate the line if it's valid for a specific logic and will be processed.
        /// </summary>
        /// <param name="inputLine">Import csv line about the educuation time.</param>
        /// <param name="currentLine">The current line of the csv file for logging purpose only</param>
        /// <returns>true: valid, false: invalid</returns>
        protected override bool isValidCSVLine(string[] inputLine, int currentLine)
        {
            // -1 means the exchanger has no "ignoreEducationTimeOlderThan" attribute, so no age
            // filter applies.
            if (_ignoreAfterYears == -1)
            {
                return base.isValidCSVLine(inputLine, currentLine);
            }

            // The end date is read from the input line's field under the column's header name, or
            // by raw column position when the header doesn't name it. The line must therefore be
            // long enough for that field, or the indexer throws.
            DateTime? endDate = WELRODOR.Utils.CommonHelper.GetDateFromString(inputLine[FieldIndex(_dtData.Columns[_colMapping["ITEMENDDATE"]])]);
            // A record is dropped when its end date is missing or unparseable, or lies at or
            // before now minus the configured years. Example: with 3 years and a run on 2024-06-01
            // 10:00, an end date of 2021-06-01 00:00 is dropped and 2021-06-02 is kept.
            if (endDate == null || endDate <= DateTime.Now.AddYears(-1 * _ignoreAfterYears))
            {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("Record in row {0} was ignored due to maximum time period configuration.", currentLine));

                return false;
            }

            return base.isValidCSVLine(inputLine, currentLine);
        }

        /// <summary>
        /// Detect Version from Header and load it
        /// </summary>
        /// <param name="headerLine">Header from INPUT-File</param>
        /// <returns>DataTable structure with header columns and types</returns>
        internal override DataTable DetectStructureFromHeader(string[] headerLine)
        {
            // V40 is tried first because it renames columns of V30. Any header that does not fully
            // match V40 falls back to V30 without checking it, so an unknown header is still read
            // as V30.
            VersionStructure v40 = new V40Structure();
            if (v40.IsValidStructure(headerLine))
            {
                return v40.Structure;
            }

            VersionStructure v30 = new V30Structure();
            return v30.Structure;
        }

        /// <summary>
        /// Create datastructure for OUTPUT (not used or needed)
        /// </summary>
        /// <returns>DataTable structure with header columns and types</returns>
        internal override DataTable CreateDataStructure()
        {
            // The output structure is always V40, whatever version the input used.
            VersionStructure v40 = new V40Structure();
            return v40.Structure;
        }

        /// <summary>
        /// Overwrite data in WriteFeedback(DataTable...) with Input by us
        /// </summary>
        /// <param name="webServiceData">Data override, loaded from webservice, then import here</param>
        /// <returns>true: success, false: error</returns>
        internal bool WriteFeedback(DataTable webServiceData)
        {
            // The supplied table replaces whatever the base reader loaded. It must use the same
            // column positions as _colMapping and contain the "Buchungsdatum" and "Storniert"
            // columns used for sorting.
            _dtData = webServiceData;
            return WriteFeedback();
        }

        /// <summary>
        /// Write the responded education time from the webservice to the VIWIS system:
        /// Precondition - Firstly write the export from VIVERSA and import the response from webservice
        /// </summary>
        /// <returns>true: success, false: error</returns>
        internal override bool WriteFeedback()
        {
            bool result = false;
            // A null table returns false. An empty table returns true and only logs.
            if (_dtData != null)
            {
                result = true;
                if (_dtData.Rows.Count > 0)
                {
                    DataView dtDataView = _dtData.DefaultView;
                    // Rows are processed in booking-date order and, for the same date,
                    // non-cancelled rows (false) come before cancelled ones (true). A booking and
                    // its cancellation in the same export therefore arrive in that order, so the
                    // booking exists and is acknowledged before the cancellation row looks for it.
                    // The sort uses the registry column names "Buchungsdatum" and "Storniert",
                    // which are present in both the V30 and the V40 structure.
                    dtDataView.Sort = "Buchungsdatum ASC, Storniert ASC";

                    Int32 currentRow = 0;
                    foreach (DataRowView _row in dtDataView)
                    {
                        currentRow++;

                        try
                        {
                            string itemTitle = string.Empty;
                            string learingTypeText = string.Empty;
                            int learningType = -1;
                            bool hasError = false;
                            bool hasAcknowledge = false;
                            bool isCanceled = false;
                            Guid scoreId = Guid.Empty;
                            string registerNumber = string.Empty;
                            Guid externalItemId = Guid.Empty;

                            string learningContentKey = string.Empty;

                            registerNumber = _row[this._colMapping["USERREGISTERNUMBER"]].ToString().Trim();
                            itemTitle = _row[this._colMapping["ITEMTITLE"]].ToString().Trim();
                            // Every value is read by the fixed column positions in _colMapping,
                            // not by column name; the reader put each field under its header's
                            // column. GetDate(...).Value throws on an empty date, and that
                            // exception lands in the per-row catch below.
                            DateTime startDate = WELRODOR.Utils.CommonHelper.GetDate(_row[this._colMapping["ITEMSTARTDATE"]]).Value;
                            DateTime endDate = WELRODOR.Utils.CommonHelper.GetDate(_row[this._colMapping["ITEMENDDATE"]]).Value;
                            // bool.Parse and int.Parse throw on empty or malformed cells. Such a
                            // row is reported through the catch and skipped; the other rows still
                            // run.
                            isCanceled = bool.Parse(_row[this._colMapping["SCORECANCELATION"]].ToString());
                            int educationTime = int.Parse(_row[this._colMapping["EDUCATIONTIME"]].ToString());

                            // DateTime.Parse uses the current thread culture. The same text can
                            // therefore parse differently, or fail, on a host with another culture
                            // setting.
                            DateTime qualificationStart = DateTime.Parse(_row[this._colMapping["QUALIFICATIONPERIODSTART"]].ToString());
                            string scoreReferenceId = _row[this._colMapping["SCOREREFERENCEID"]].ToString();

                            learingTypeText = _row[this._colMapping["ITEMLEARNINGTYPE"]].ToString();
                            if (!string.IsNullOrEmpty(learingTypeText))
                            {
                                foreach (KeyValuePair<string, Veldabex.BizObjects.Mandator.LearningType> _learn in _learningTypes)
                                {
                                    // A learning type matches if either its current export key or
                                    // its V3 export key equals the text, ignoring case. This lets
                                    // both the V30 and the V40 file layouts resolve to the same
                                    // ReferenceId. The first match in dictionary order wins.
                                    if (_learn.Value.ExportKey.Equals(learingTypeText, StringComparison.InvariantCultureIgnoreCase) ||
                                        _learn.Value.ExportKeyV3.Equals(learingTypeText, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        learningType = _learn.Value.ReferenceId;
                                        break;
                                    }
                                }
                            }

                            if (_row[this._colMapping["ITEMLEARNINGCONTENT"]] != DBNull.Value && !string.IsNullOrEmpty(_row[this._colMapping["ITEMLEARNINGCONTENT"]].ToString()))
                            {
                                // A learning content text that is not a key in the mandator's
                                // reverse mapping throws KeyNotFoundException, so the whole row is
                                // skipped through the catch. An empty or DBNull cell leaves
                                // learningContentKey empty.
                                learningContentKey = _learningContents[_row[this._colMapping["ITEMLEARNINGCONTENT"]].ToString()];
                            }

                            int userId;
                            // Rows for unknown register numbers, or for users outside the selected
                            // qualification, are only logged by the two helpers. Nothing is booked
                            // or acknowledged for them, and the run result stays true.
                            if (UserExists(registerNumber, out userId) && IsMemberOfQualification(userId, registerNumber))
                            {
                                hasAcknowledge = AcknolwedgeExists(scoreReferenceId, userId, false);

                                // hasError is true when the internal booking id column holds a
                                // GUID of a score that exists for this user. That means the
                                // booking came from this platform's own export and needs no new
                                // item or score. A non-GUID id is logged at INFO and yields false
                                // with scoreId left empty.
                                hasError = ScoreBookingExists(_row[this._colMapping["SCOREINTERNALID"]].ToString(), userId, out scoreId);

                                // A row is only acted on if its booking id is not yet
                                // acknowledged, or if it is acknowledged and now marked as
                                // cancelled. An already acknowledged, non-cancelled row falls
                                // through to WriteAcknowledgeInformation with hasAcknowledge true,
                                // and that call only logs. This is what makes re-importing the
                                // same export a no-op.
                                if (!hasAcknowledge || (hasAcknowledge && isCanceled))
                                {
                                    if (hasError)
                                    {
                                        if (isCanceled)
                                        {
                                            //Gap, if hasAcknowledge not set correct
                                            //Add possibility to assign later Guid-Records to users
                                            WriteAcknowledgeInformation(scoreId, scoreReferenceId, userId, qualificationStart, hasAcknowledge);

                                            // ScoreHasStornoBooking takes scoreId by ref, so on
                                            // success scoreId is replaced by the storno score id.
                                            // originalScoreId keeps the booked score for the
                                            // warning text.
                                            hasAcknowledge = false;
                                            Guid originalScoreId = scoreId;
                                            if (!BOCreditPoints.ScoreHasStornoBooking(scoreId, ref scoreId))
                                            {
                                                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The given score {0} for the user {1} is marked as canceled from the GDV system but not canceled via VIVERSA! Please contact Administrator.", originalScoreId, userId));
                                                scoreId = Guid.Empty;
                                            }
                                        }
                                    }
                                    else if (learningType == -1 && learningContentKey.Equals(string.Empty))
                                    {
                                        // This check includes cancelled references (includeStornos
                                        // true), unlike the check above. A reference that was once
                                        // booked manually and later cancelled is therefore not
                                        // booked a second time.
                                        if (!AcknolwedgeExists(scoreReferenceId, userId, true))
                                        {
                                            //manual score booking must not contain learning type and learning content
                                            hasAcknowledge = false;

                                            //Manual Score Booking -> true
                                            scoreId = BOCreditPoints.ManualScoreBooking(_baseObject.ExecutedUser, _baseObject.QualificationId, null, itemTitle,
                                                userId, startDate, endDate, educationTime, "GDV CreditPoint (IMPORT) -> WriteFeedback.");

                                            if (scoreId.Equals(Guid.Empty))
                                            {
                                                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The given education time {0} for the user {1} / {2} couldn't be created as a manual score due of some problems. The reference id {3} wasn't registered now. Please contact Administrator.", educationTime, userId, registerNumber, scoreReferenceId));
                                            }
                                        }
                                        else
                                        {
                                            _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("The given education time {0} for the user {1} / {2} is allready known as a manual score {3} from GDV.", educationTime, userId, registerNumber, scoreReferenceId));
                                        }
                                    }
                                    else
                                    {
                                        scoreId = Guid.Empty;
                                        String organizationName = string.Empty;

                                        // OrganisationsName is only read when the loaded structure
                                        // contains it; V30 and V40 both define it. A DBNull value
                                        // becomes an empty organizer.
                                        if (_dtData.Columns.Contains("OrganisationsName"))
                                        {
                                            organizationName = _row["OrganisationsName"] != DBNull.Value ? _row["OrganisationsName"].ToString() : string.Empty;
                                        }

                                        //Get right valid external item or create new
                                        externalItemId = CheckForeignExternalItem(userId, learningType, learningContentKey, itemTitle, educationTime, startDate, endDate, organizationName);

                                        // An unacknowledged row always creates a new assignment
                                        // and score through CheckScoringIsNeeded. An acknowledged
                                        // row here can only be a cancellation, so it looks up the
                                        // existing score by its reference id instead of booking
                                        // again.
                                        if (!hasAcknowledge)
                                        {
                                            //Set user to external item and execute the scorm package for it.
                                            scoreId = CheckScoringIsNeeded(externalItemId, userId, scoreReferenceId, startDate, endDate);
                                        }
                                        else
                                        {
                                            Guid dummy = Guid.Empty;
                                            scoreId = BOCreditPoints.GDV.GetScoreIdForItem(externalItemId, (int)Scorm12.CompletedStates.Completed, userId, false, scoreReferenceId, ref dummy);
                                        }

                                        if (isCanceled)
                                        {
                                            //Gap, if hasAcknowledge not set correct
                                            //Add possibility to assign later Guid-Records to users
                                            WriteAcknowledgeInformation(scoreId, scoreReferenceId, userId, qualificationStart, hasAcknowledge);
                                            // As in the internal-booking branch, the cancellation
                                            // is acknowledged on the booked score first. The flag
                                            // is then cleared so the storno score gets its own
                                            // acknowledgement in the final call.
                                            hasAcknowledge = false;

                                            Guid originalScoreId = scoreId;

                                            // When no storno score exists yet, the user's item
                                            // status is removed and a storno score is generated.
                                            // ScoreHasStornoBooking is then checked again against
                                            // the original score to confirm the result. Only if
                                            // that second check fails is scoreId emptied and a
                                            // FATAL entry logged.
                                            if (!BOCreditPoints.ScoreHasStornoBooking(scoreId, ref scoreId))
                                            {
                                                RemoveExternalScoreBooking(externalItemId, userId, scoreReferenceId, out scoreId);
                                                if (!BOCreditPoints.ScoreHasStornoBooking(originalScoreId, ref scoreId))
                                                {
                                                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.FATAL, string.Format("Storno booking couldn't be created corretly for the ExternalItem ({0}) with the referenceId({1})! Please contact Administrator.", externalItemId, scoreReferenceId));

                                                    scoreId = Guid.Empty;
                                                }
                                            }
                                        }
                                    }
                                }
                                // This runs for every row whose user exists and belongs to the
                                // qualification. It only writes when hasAcknowledge is false and
                                // scoreId is not empty. In every other case it logs either
                                // "already known" or an error about an empty scoreId.
                                WriteAcknowledgeInformation(scoreId, scoreReferenceId, userId, qualificationStart, hasAcknowledge);
                            }
                        }
                        catch (Exception exc)
                        {
                            // A failure on one row marks the whole run as failed but does not stop
                            // the loop. The remaining rows are still processed, and the raw row
                            // values are logged for diagnosis.
                            result = false;
                            _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("A technical problem occured while processing the record ({0}). Please contact Administrator.", currentRow));
                            _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("{0}", (String.Join(Environment.NewLine, _row.Row.ItemArray.Select(p => p.ToString()).ToArray()))));
                            _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.ERROR, string.Format("Error while processing current record in WriteFeedback({0})", exc));
                        }
                    }
                }
                else
                {
                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, "No entries found for performing this operation WriteFeedback() for ImportingEducationTime");
                }
            }

            return result;
        }

        /// <summary>
        /// Check if the user need scoring and performe it.
        /// </summary>
        /// <param name="externalItemId">Identifier of ExternalItem</param>
        /// <param name="userId">User which should be scored.</param>
        /// <param name="acknowledgeInformation">Information for acknowledging the assigned credit point booking.</param>
        /// <param name="startDate">The start date of given EducationPeriods</param>
        /// <param name="endDate">The end date of given EducationPeriods</param>
        /// <returns>ScoreId or Guid.Empty</returns>
        private Guid CheckScoringIsNeeded(Guid externalItemId, int userId, string acknowledgeInformation, DateTime startDate, DateTime endDate)
        {
            // An empty item id, for example after CheckForeignExternalItem failed to create or
            // assign an item, throws here. The caller's catch then marks the row as failed.
            if (externalItemId == Guid.Empty)
            {
                throw new Exception("CheckScoringIsNeeded needs a valid ExternalItem ID to proceed!");
            }

            Guid autoAssignStornoScoreId = Guid.Empty;
            List<int> userIds = new List<int>();

            userIds.Add(userId);
            //Always create a new assignment. There are cases that only one external item can be assigned to more than one time interval for a person
            if (BOExternalItems.AssignUsers(externalItemId, _baseObject.ExecutedUser, userIds, true, startDate, endDate) == false)
            {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("User ({0}) couldn't be assigned to the external item ({1}) to achieve the Credit Points!", userId, externalItemId.ToString()));
            }
            else
            {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("User ({0}) was assigned to the given Unknown Scorable Item ({1}) in the selected qualification ({2})! Processing Scoring", userId, externalItemId, _baseObject.QualificationId));
            }

            // The reference id is passed as empty, so the lookup matches by item, state and user,
            // not by the registry reference.
            return BOCreditPoints.GDV.GetScoreIdForItem(externalItemId, (int)Scorm12.CompletedStates.Completed, userId, false, string.Empty, ref autoAssignStornoScoreId);
        }

        /// <summary>
        /// Remove external scores for adding the cancelation booking to canceled qualification
        /// </summary>
        /// <param name="externalItemId">ExternalItem identifier</param>
        /// <param name="userId">user for which the score record should be reset</param>
        /// <param name="acknowledgeInformation">Acknowledge information for adding as log action</param>
        /// <param name="stornoScoreId">New created storno score for referencing add for acknowledge</param>
        private void RemoveExternalScoreBooking(Guid externalItemId, int userId, string acknowledgeInformation, out Guid stornoScoreId)
        {
            Guid exisitingUserStatusId = Guid.Empty;
            // exisitingUserStatusId is filled by ref with the user's status record for the item.
            // Removal needs both the score and that status, or nothing is cancelled.
            Guid scoreId = BOCreditPoints.GDV.GetScoreIdForItem(externalItemId, (int)Scorm12.CompletedStates.Completed, userId, false, string.Empty, ref exisitingUserStatusId);

            // stornoScoreId stays Guid.Empty on every path except a successful removal, so callers
            // can test it directly.
            stornoScoreId = Guid.Empty;
            if (scoreId != Guid.Empty && exisitingUserStatusId != Guid.Empty)
            {
                if (BOCorrections.RemoveUserItemStatus(exisitingUserStatusId))
                {
                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("Score for the user ({0}) at the item ({1}) in the Qualification ({2}) was canceled.", userId, externalItemId, _baseObject.QualificationId.ToString()));

                    scoreId = Guid.Empty;
                    exisitingUserStatusId = Guid.Empty;
                    // The fourth argument is true only here, after the status was removed. This
                    // lookup yields the storno score rather than the booked one.
                    stornoScoreId = BOCreditPoints.GDV.GetScoreIdForItem(externalItemId, (int)Scorm12.CompletedStates.Completed, userId, true, string.Empty, ref exisitingUserStatusId);
                }
                else
                {
                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.FATAL, string.Format("External Score ({0}) couldn't canceled correctly, the cancelation can't be acknowledged with information ({1}) for the user User ({2}) in the Qualification ({3})", scoreId.ToString(), acknowledgeInformation, userId, _baseObject.QualificationId.ToString()));
                }
            }
            else
            {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("Storno score for the user ({0}) at the item ({1}) in the Qualification ({2}) can't be removed because user doesn't have any reference booking cancelation belongs to!", userId, externalItemId, _baseObject.QualificationId.ToString()));
            }
        }

        /// <summary>
        /// If the given ExternalItem doesn't exist, then create new.
        /// </summary>
        /// <param name="userId">Student identifier</param>
        /// <param name="learningType">Type of learning content</param>
        /// <param name="learningContent">Learning content for educational purpose</param>
        /// <param name="title">Title of given external item</param>
        /// <param name="educationTime">Education time (credit point)</param>
        /// <param name="startDate">Start date of educational event</param>
        /// <param name="endDate">End date of educational event</param>
        /// <param name="organizer">Organizer of educational event</param>
        /// <returns>ExternalItemId or Guid.Empty</returns>
        private Guid CheckForeignExternalItem(int userId, int learningType, string learningContent, string title, int educationTime, DateTime startDate, DateTime endDate, string organizer)
        {
            // An item is reused only when learning type, content, title, education time, start and
            // end date all match within the mandator. Any difference, even in the title, creates a
            // new item.
            Guid externalItemDefinitionId = BOExternalItems.UnknownScoreableItemExists(learningType, learningContent, title, educationTime, startDate, endDate, _baseObject.ExecutedUser.MandantId);

            if (externalItemDefinitionId == Guid.Empty)
            {
                BOExternalItems.BOExternalItem dataItem = new BOExternalItems.BOExternalItem();
                dataItem.StartDate = startDate;
                dataItem.EndDate = endDate;
                dataItem.Organizer = organizer;

                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, "Unknown Scorable Item doesn't exists. Will be created for further actions! Processing Scoring");
                // Save returns 0 on success; any other value is treated as failure. The new ID is
                // read from dataItem, which Save fills through ref. The fixed value 1031 is passed
                // through as given.
                if (BOExternalItems.Save(ref dataItem, IMPORTITEM, learningType, learningContent, 1031, title, title, "", educationTime, true, true, _baseObject.ExecutedUser.MandantId, _baseObject.ExecutedUser.Mandator.SystemUser) != 0)
                {
                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.FATAL, string.Format("The unknown item couldn't be created for adding Credit Points for the user ({0}) in the qualification ({1})!", userId, _baseObject.QualificationId));
                    externalItemDefinitionId = Guid.Empty;
                }
                else
                {
                    externalItemDefinitionId = dataItem.ID.Value;
                }
            }

            if (externalItemDefinitionId != Guid.Empty)
            {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("Unknown Scorable Item found with id ({0})! Processing Scoring", externalItemDefinitionId));
                // The item is also (re)assigned to the qualification when it already existed.
                // Failure empties the id, and CheckScoringIsNeeded then throws for this row.
                if (BOQualifications.AssignItemToQualification(_baseObject.QualificationId, externalItemDefinitionId))
                {
                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("Unknown Scorable Item ({0}) was assigned / was allready assigned to the selected qualification ({1})! Processing Scoring", externalItemDefinitionId, _baseObject.QualificationId));
                }
                else
                {
                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The new created Item ({0}) couldn't be assigned the qualification ({1}), Credit Points for the user ({2}) won't be written!", externalItemDefinitionId.ToString(), _baseObject.QualificationId.ToString(), userId));
                    externalItemDefinitionId = Guid.Empty;
                }
            }

            return externalItemDefinitionId;
        }

        /// <summary>
        /// Check if user exists on the current mandator by given register number
        /// </summary>
        /// <param name="registerNumber">Register number of the user</param>
        /// <param name="userId">Internal viiws user id</param>
        /// <returns>true: exists/false: not exists</returns>
        private bool UserExists(string registerNumber, out int userId)
        {
            bool tresponse = true;
            if (BOUser.SelectByRegisterNumber(registerNumber, _baseObject.Mandator.Id, out userId) == false)
            {
                tresponse = false;
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The given User is not a member of the Viversa mandator ({0})", registerNumber));
            }

            if (tresponse == false)
            {
                // On failure userId is forced to 0, whatever SelectByRegisterNumber left in it.
                userId = 0;
            }

            return tresponse;
        }

        /// <summary>
        /// Check if user is member of the qualification
        /// </summary>
        /// <param name="userId">Student identifier</param>
        /// <param name="registerNumber">Register number of the user for info message</param>
        /// <returns>true: if user is member, false: user is not a member of the qualification</returns>
        private bool IsMemberOfQualification(int userId, string registerNumber)
        {
            bool isMember = true;

            //Is user member of qualification
            if (BOQualifications.UserIsMemberOfQualification(_baseObject.QualificationId, userId) == false)
            {
                isMember = false;
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The given User ({0} / {1}) exists but is not assigned to the Qualification ({2})", registerNumber, userId, _baseObject.QualificationId.ToString()));
            }

            return isMember;
        }

        /// <summary>
        /// Check if the acknowledge exists for the given Booking Id.
        /// </summary>
        /// <param name="acknowledgeInformation">Acknowledge Booking Id.</param>
        /// <param name="userId">Student identifier.</param>
        /// <param name="includeStornos">Search also in allready stornod score references.</param>
        /// <returns>true: acknowledge Id exists, false: acknowledge Id doesn't exists</returns>
        private bool AcknolwedgeExists(string acknowledgeInformation, int userId, bool includeStornos)
        {
            return BOCreditPoints.GDV.AcknowledgeInfoExists(acknowledgeInformation, userId, includeStornos);
        }

        /// <summary>
        /// Check if the score id for the given internal viiwsScoreId exists
        /// </summary>
        /// <param name="internalBookingId">Acknowledge Id from the inital export/input.</param>
        /// <param name="userId">Student identifier.</param>
        /// <param name="scoreId">Get the given score id from the internal booking id.</param>
        /// <returns>true: scoreId exists, false: scodeId doesn't exists</returns>
        private bool ScoreBookingExists(string internalBookingId, int userId, out Guid scoreId)
        {
            // Despite the name, this flag reports whether the parsed score id exists for the user.
            bool hasAcknowledge = false;
            scoreId = Guid.Empty;

            try
            {
                // Guid.Parse throws on any non-GUID text, including empty strings. The catch
                // treats this as a registry-only booking rather than an error.
                scoreId = Guid.Parse(internalBookingId);
                hasAcknowledge = BOCreditPoints.GDV.ScoreIdExists(scoreId, userId);
            }
            catch (Exception)
            {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("Given internalBookingId is not a valid GUID, this means this can't be a VIVERSA booking!"));
            }

            return hasAcknowledge;
        }

        /// <summary>
        /// Write/Set the acknowledge information - booking id from webservice as third license-acknowledged field.
        /// </summary>
        /// <param name="scoreId">ScoreId which should be acknowledged</param>
        /// <param name="acknowledgeInformation">Information contains the webservice booking id</param>
        /// <param name="userId">Student identifier.</param>
        /// <param name="qualificationStart">Qualification start datetime</param>
        /// <param name="acknowledgeExists">Check if the acknowledge booking id already exists.</param>
        private void WriteAcknowledgeInformation(Guid scoreId, string acknowledgeInformation, int userId, DateTime qualificationStart, bool acknowledgeExists)
        {
            // acknowledgeExists true never writes; it only logs. Callers clear their flag before
            // calling when a storno score still needs its own acknowledgement.
            if (!acknowledgeExists)
            {
                if (scoreId != Guid.Empty)
                {
                    // A return value other than 0 is treated as failure. The exchanger id, the
                    // registry reference and the qualification start are stored with the score.
                    if (BOCreditPoints.AssignExternalScoreId(_baseObject.Id, scoreId, acknowledgeInformation, userId, qualificationStart, _baseObject.ExecutedUser.UserId) != 0)
                    {
                        _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.ERROR, string.Format("Score ({0}) couldn't be acknowledged with information ({1}) for the user User ({2}) in the Qualification ({3})", scoreId.ToString(), acknowledgeInformation, userId, _baseObject.QualificationId.ToString()));
                    }
                    else
                    {
                        _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("The referenced booking id ({0}) was added to the acknowledge information in the VIVERSA!", acknowledgeInformation));
                    }
                }
                else
                {
                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.ERROR, string.Format("The referenced booking id ({0}) wasn't added to the acknowledge information in the VIVERSA du of an EMPTY scoreId!", acknowledgeInformation));
                }
            }
            else
            {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("The referenced booking id ({0}) is allready known by the VIVERSA, no action needed!", acknowledgeInformation));
            }
        }

        /// <summary>
        /// Create a default column mapping
        /// </summary>
        private void CreateDefaultColumnMapping()
        {
            _colMapping.Clear();
            // These indexes are column positions, not names. They fit the V30 order, where
            // for example position 0 is the adviser id, 4 the booking id and 11 the internal
            // booking id. V40 keeps those positions because it only renames columns and appends
            // the new ones.
            _colMapping.Add("ITEMTITLE", 5);
            _colMapping.Add("ITEMSTARTDATE", 7);
            _colMapping.Add("ITEMENDDATE", 8);
            _colMapping.Add("ITEMLEARNINGTYPE", 9);
            _colMapping.Add("ITEMLEARNINGCONTENT", 10);
            _colMapping.Add("USERREGISTERNUMBER", 0);
            _colMapping.Add("SCOREREFERENCEID", 4);
            _colMapping.Add("SCOREINTERNALID", 11);
            _colMapping.Add("EDUCATIONTIME", 6);
            // SCOREDATE and SCORECANCELATIONDATE are mapped but not read in this class.
            _colMapping.Add("SCOREDATE", 18);
            _colMapping.Add("SCORECANCELATION", 20);
            _colMapping.Add("SCORECANCELATIONDATE", 21);
            _colMapping.Add("QUALIFICATIONPERIODSTART", 12);
        }

        /// <summary>
        /// Get current learning types for moving the ExportKey to the identifier
        /// </summary>
        private void PrepareLearningTypes()
        {
            _learningTypes = _baseObject.ExecutedUser.Mandator.LearningTypeMapping;
        }

        /// <summary>
        /// Get current learning contents for moving the ExportKey to the identifier
        /// </summary>
        private void PrepareLearningContents()
        {
            _learningContents = _baseObject.ExecutedUser.Mandator.ReverseLearningContentMapping;
        }

        #region "subclassing structures"

        /// <summary>
        /// CreditPoint.Export Structure Entries for supporting concurrent for better support. rigth now we are able to find out which version is valid.
        /// </summary>
        internal abstract class VersionStructure
        {

            /// <summary>
            /// Subclass for closer and optional fields
            /// </summary>
            internal class OptionalFields
            {
                /// <summary>
                /// This is the name WriteFeedback checks before reading the organizer. It matches
                /// the column in V13, V30 and V40.
                /// </summary>
                internal const string ORGANISATIONSNAME = "OrganisationsName";
            }

            /// <summary>
            /// Identify if all fields are available in this optimal structure
            /// </summary>
            /// <param name="cols">Header columns.</param>
            /// <returns>true: structure is available/false: structure is invalid</returns>
            internal abstract bool IsValidStructure(string[] cols);

            /// <summary>
            /// Structure in DataTyp
            /// </summary>
            protected DataTable _dtStructure = new DataTable();

            /// <summary>
            /// Constructor
            /// </summary>
            internal VersionStructure()
            { }

            /// <summary>
            /// Getter for DataStructure
            /// </summary>
            internal DataTable Structure
            {
                get
                {
                    return this._dtStructure;
                }
            }

            /// <summary>
            /// Check if all fields are available in this optimal structure
            /// </summary>            
            /// <param name="cols">Header columns.</param>
            /// <param name="Structure">DataTable/DataSet. We will only check the columns.</param>
            /// <returns>true: structure is available/false: structure is invalid</returns>
            protected static bool IsValidStructure(string[] cols, DataTable Structure)
            {
                bool isValidStructure = true;

                // The header may have extra columns, but it must contain every column name of the
                // structure with exact, case-sensitive spelling. Order is not checked here; the
                // fields are matched to the columns by header name when they are read.
                if (cols.Length >= Structure.Columns.Count)
                {
                    foreach (DataColumn column in Structure.Columns)
                    {
                        if (Array.Exists(cols, element => element == column.ColumnName) == false)
                        {
                            isValidStructure = false;
                            break;
                        }
                    }
                }
                else
                {
                    isValidStructure = false;
                }

                return isValidStructure;
            }

        }

        /// <summary>
        /// CreditPoint.Export Struktur V1.2.0 for including additional fields
        /// </summary>
        internal class V12Structure : VersionStructure
        {
            /// <summary>
            /// Constructor of CreditPoint.Export Struktur V1.2.0
            /// </summary>
            public V12Structure()
            {
                //Init
                DataColumn _dtColumn = new DataColumn();

                //Vermittler Id - string
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Vermittler Id";
                _dtColumn.Caption = _dtColumn.ColumnName;
                // MaxLength on a string column makes the DataTable reject longer values when rows
                // are filled.
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Vermittler Vorname
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Vermittler Vorname";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Vermittler Nachname
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Vermittler Nachname";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Vermittler Geburtsdatum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.DateTime);
                _dtColumn.ColumnName = "Vermittler Geburtsdatum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Buchungsnummer
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Buchungsnummer";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Name der Maßnahme
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Name der Maßnahme";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Punkte
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.Int32);
                _dtColumn.ColumnName = "Punkte";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Startdatum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.DateTime);
                _dtColumn.ColumnName = "Startdatum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Enddatum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.DateTime);
                _dtColumn.ColumnName = "Enddatum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Stornodatum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Stornodatum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Storno OrganisationsName
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Storno OrganisationsName";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Lernart
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Lernart";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Lerninhalt
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Lerninhalt";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //interneBuchungsId
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "interneBuchungsId";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Beginn erste Periode
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.DateTime);
                _dtColumn.ColumnName = "Beginn erste Periode";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Interne Vermittler Id
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Interne Vermittler Id";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Buchungszeitraum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Buchungszeitraum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Anleger Nutzer Id
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Anleger Nutzer Id";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Buchende Organisations Id
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Buchende Organisations Id";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Buchungsdatum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.DateTime);
                _dtColumn.ColumnName = "Buchungsdatum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Korrekturbuchung
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.Boolean);
                _dtColumn.ColumnName = "Korrekturbuchung";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Storniert
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.Boolean);
                _dtColumn.ColumnName = "Storniert";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Storno Nutzer Id
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Storno Nutzer Id";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Storno Organisations Id
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Storno Organisations Id";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Aktuelles OKZ
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Aktuelles OKZ";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Gesamtpunkte der Periode
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.Int32);
                _dtColumn.ColumnName = "Gesamtpunkte der Periode";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);
            }

            /// <summary>
            /// Inherited StructureCompare
            /// </summary>
            /// <param name="cols">Header columns.</param>
            /// <returns>true: structure is available/false: structure is invalid</returns>
            internal override bool IsValidStructure(string[] cols)
            {
                return IsValidStructure(cols, this.Structure);
            }
        }

        /// <summary>
        /// CreditPoint.Export Struktur V1.3.0 for including additional fields
        /// </summary>
        internal class V13Structure : V12Structure
        {
            /// <summary>
            /// Constructor of CreditPoint.Export Struktur V1.3.0
            /// </summary>
            public V13Structure() : base()
            {
                //Init
                DataColumn _dtColumn = new DataColumn();

                //OrganisationsName
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "OrganisationsName";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 100;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);
            }

            /// <summary>
            /// Inherited StructureCompare
            /// </summary>
            /// <param name="cols">Header columns.</param>
            /// <returns>true: structure is available/false: structure is invalid</returns>
            internal override bool IsValidStructure(string[] cols)
            {
                return IsValidStructure(cols, this.Structure);
            }
        }

        /// <summary>
        /// CreditPoint.Export Struktur V3.0.0 for including additional fields
        /// </summary>
        internal class V30Structure : VersionStructure
        {
            /// <summary>
            /// Constructor of CreditPoint.Export Struktur V3.0.0
            /// </summary>
            public V30Structure() : base()
            {
                //Init
                DataColumn _dtColumn = new DataColumn();

                //gut beraten-ID - string
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "gut beraten-ID";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Vorname
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Vorname";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Nachname
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Nachname";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Geburtsdatum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.DateTime);
                _dtColumn.ColumnName = "Geburtsdatum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //WBD-Buchungs-ID
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "WBD-Buchungs-ID";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Name der Bildungsmaßnahme
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Name der Bildungsmaßnahme";
                _dtColumn.Caption = _dtColumn.ColumnName;
                // The title allows 250 characters, more than the 200 used for the other string
                // columns.
                _dtColumn.MaxLength = Limitations.TITLELENGTH; //Variabel, Mindestlänge ist 200, Lt. Definition der Dokumentation maximal 250
                _dtStructure.Columns.Add(_dtColumn);

                //Bildungszeit in Minuten
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.Int32);
                _dtColumn.ColumnName = "Bildungszeit in Minuten";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Startdatum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.DateTime);
                _dtColumn.ColumnName = "Startdatum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Enddatum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.DateTime);
                _dtColumn.ColumnName = "Enddatum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Lernart
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Lernart";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Lerninhalt
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Lerninhalt";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Interne Buchungs-ID
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Interne Buchungs-ID";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Beginn erste Zertifizierungsperiode
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.DateTime);
                _dtColumn.ColumnName = "Beginn erste Zertifizierungsperiode";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Internes Personenkennzeichen
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Internes Personenkennzeichen";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Buchungszeitraum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Buchungszeitraum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Anleger Nutzer-ID
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Anleger Nutzer-ID";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //Buchende Organisations-ID
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Buchende Organisations-ID";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtStructure.Columns.Add(_dtColumn);

                //OrganisationsName
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "OrganisationsName";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 100;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Buchungsdatum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.DateTime);
                _dtColumn.ColumnName = "Buchungsdatum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Korrekturbuchung
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.Boolean);
                _dtColumn.ColumnName = "Korrekturbuchung";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Storniert
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.Boolean);
                _dtColumn.ColumnName = "Storniert";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtStructure.Columns.Add(_dtColumn);

                //Stornodatum
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String); //Struture also if value is not set
                _dtColumn.ColumnName = "Stornodatum";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.AllowDBNull = true; //Struture also if value is not set
                _dtStructure.Columns.Add(_dtColumn);

                //Storno-OrganisationsName - string (optional field)
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Storno-OrganisationsName";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Storno Nutzer-ID
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Storno Nutzer-ID";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Storno Organisations-ID
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "Storno Organisations-ID";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.MaxLength = 200;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Gesamtzeit im KJ
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.Int32);
                _dtColumn.ColumnName = "Gesamtzeit im KJ";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Gesamtzeit der Zertifizierungsperiode
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.Int32);
                _dtColumn.ColumnName = "Gesamtzeit der Zertifizierungsperiode";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //Gesamtzeit aller Zertifizierungsperioden 
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.Int32);
                _dtColumn.ColumnName = "Gesamtzeit aller Zertifizierungsperioden";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);
            }

            /// <summary>
            /// Inherited StructureCompare
            /// </summary>
            /// <param name="cols">Header columns.</param>
            /// <returns>true: structure is available/false: structure is invalid</returns>
            internal override bool IsValidStructure(string[] cols)
            {
                return IsValidStructure(cols, this.Structure);
            }
        }

        /// <summary>
        /// CreditPoint.Export Struktur V4.0.0 for including additional fields
        /// </summary>
        internal class V40Structure : V30Structure
        {
            /// <summary>
            /// Constructor of CreditPoint.Export Struktur V4.0.0
            /// </summary>
            public V40Structure() : base()
            {
                // Pickup inherit structure and changes the name

                DataColumn _dtColumn = this._dtStructure.Columns["Lernart"];
                // Renaming keeps the column at the same position. Index-based reads therefore work
                // unchanged for V40 files.
                _dtColumn.ColumnName = "Lernform";

                _dtColumn = this._dtStructure.Columns["Beginn erste Zertifizierungsperiode"];
                _dtColumn.ColumnName = "Kontobeginn";

                // Removing this column shifts every later column one position left. Only columns
                // after position 21 move, so the mapped indexes up to 21 are unaffected.
                this._dtStructure.Columns.Remove("Gesamtzeit der Zertifizierungsperiode");

                _dtColumn = this._dtStructure.Columns["Gesamtzeit aller Zertifizierungsperioden"];
                _dtColumn.ColumnName = "Gesamtzeit seit Kontobeginn";

                // New added changes for v4.0.0

                //Buchungsart - int (new field)
                _dtColumn = new DataColumn();
                // The columns added for V40 are appended at the end, after all mapped positions.
                _dtColumn.DataType = typeof(System.Int32);
                _dtColumn.ColumnName = "Buchungsart";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);

                //BDL Name - string (new field)
                _dtColumn = new DataColumn();
                _dtColumn.DataType = typeof(System.String);
                _dtColumn.ColumnName = "BDL Name";
                _dtColumn.Caption = _dtColumn.ColumnName;
                _dtColumn.AllowDBNull = true;
                _dtStructure.Columns.Add(_dtColumn);
            }

            /// <summary>
            /// Inherited StructureCompare
            /// </summary>
            /// <param name="cols">Header columns.</param>
            /// <returns>true: structure is available/false: structure is invalid</returns>
            internal override bool IsValidStructure(string[] cols)
            {
                return IsValidStructure(cols, this.Structure);
            }
        }

        #endregion
    }
}
