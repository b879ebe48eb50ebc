/*
 * Reads rows that pair internal credit-point bookings with external booking IDs into a five-column
 * table. For each row, it looks up the person by register number within the current mandator and
 * assigns the external ID to the internal booking. The constructor skips the header row and builds
 * the table immediately, so _dtData exists before rows arrive. WriteFeedback passes every row to
 * WriteCPForUser and returns false if any row fails, logging each failure without stopping. The
 * COL_ constants index into the column order of CreateDataStructure and must change together with
 * it.
 */
using System;
using System.Data;

namespace PrilaVia
{
    internal class CreditPointLogicReader : BaseLogicImporter
    {
        #region Constructors

        /// <summary>
        /// Positions read from each row; index 2, the internal person ID, is carried in the table
        /// but unused here.
        /// </summary>
        private const int COL_VVID          = 1;
        private const int COL_INTERNALCPID  = 3;
        private const int COL_CPPID         = 0;
        private const int COL_QUALIFICATIONSTART = 4;

        /// <summary>
        /// Header skipping is set before the structure is built, and CreateDataStructure assigns a
        /// new table, so calling it again would drop rows already loaded.
        /// </summary>
        public CreditPointLogicReader(ExchangerBase baseObject, string exchangerLogic)
            : base(baseObject, exchangerLogic)
        {
            this._ignoreHeader = true;
            CreateDataStructure();
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Columns in the order the COL_ constants rely on: external booking ID at 0, register
        /// number at 1, internal person ID at 2, internal booking ID at 3 as GUID text, and account
        /// start at 4. The four text columns are capped at 200 characters.
        /// </summary>
        internal override DataTable CreateDataStructure()
        {
            _dtData = new DataTable();

            DataColumn dataColCppId = new DataColumn();
            dataColCppId.DataType = typeof(string);
            dataColCppId.ColumnName = "WBDBuchungsId";
            dataColCppId.Caption = dataColCppId.ColumnName;
            dataColCppId.MaxLength = 200;
            _dtData.Columns.Add(dataColCppId);

            DataColumn dataColgutBeratenID = new DataColumn();
            dataColgutBeratenID.DataType = typeof(string);
            dataColgutBeratenID.ColumnName = "gutberatenId";
            dataColgutBeratenID.Caption = dataColgutBeratenID.ColumnName;
            dataColgutBeratenID.MaxLength = 200;
            _dtData.Columns.Add(dataColgutBeratenID);

            DataColumn dataColInternalPid = new DataColumn();
            dataColInternalPid.DataType = typeof(string);
            dataColInternalPid.ColumnName = "Internes Personenkennzeichen";
            dataColInternalPid.Caption = dataColInternalPid.ColumnName;
            dataColInternalPid.MaxLength = 200;
            _dtData.Columns.Add(dataColInternalPid);

            DataColumn dataColInternalCpId = new DataColumn();
            dataColInternalCpId.DataType = typeof(string);
            dataColInternalCpId.ColumnName = "interne BuchungsID";
            dataColInternalCpId.Caption = dataColInternalCpId.ColumnName;
            dataColInternalCpId.MaxLength = 200;
            _dtData.Columns.Add(dataColInternalCpId);

            DataColumn dataColKontobeginn = new DataColumn();
            // Typed as DateTime and nullable, unlike the text column in the cancellation reader;
            // the row method still reads it through its string form.
            dataColKontobeginn.DataType = typeof(DateTime);
            dataColKontobeginn.ColumnName = "Kontobeginn";
            dataColKontobeginn.AllowDBNull = true;
            dataColKontobeginn.Caption = dataColKontobeginn.ColumnName;
            _dtData.Columns.Add(dataColKontobeginn);

            return _dtData;

        }

        /// <summary>
        /// A missing table gives false, an empty one gives true with an info log, and otherwise the
        /// result is true only if every row succeeded.
        /// </summary>
        internal override bool WriteFeedback()
        {
            bool ok = false;
            
            if (this._dtData != null)
            {
                ok = true;

                if (this._dtData.Rows.Count > 0)
                {
                    foreach (DataRow row in this._dtData.Rows)
                    {
                        // Only the failure is recorded, so each remaining row is still tried after
                        // one fails.
                        if (!WriteCPForUser(row)) ok = false;
                    }
                }
                else
                {
                    this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, "No entries found for performing this operation WriteFeedback() for CreatingEducationTime");
                }
            }

            return ok;
        }

        #endregion

        #region Private methods
        /// <summary>
        /// Starts from false, so a row succeeds only with a valid GUID, a known register number and
        /// an assignment result of 0; -1, -2, -3 and any other value all give false.
        /// </summary>
        private bool WriteCPForUser(DataRow row)
        {
            bool ok = false;

            int userId;

            // Trimmed so stray spaces around the register number do not break the lookup.
            string registerNr = row[COL_VVID].ToString().Trim();
            
            // An empty start date stays null, as the column allows. A malformed internal ID fails
            // only this row.
            DateTime? qualificationStart = row[COL_QUALIFICATIONSTART] == DBNull.Value ? (DateTime?)null : DateTime.Parse(row[COL_QUALIFICATIONSTART].ToString());
            // Passed on as read, without trimming.
            string externalScorId = row[COL_CPPID].ToString();
            Guid userCreditPointsId;
         
            // The internal booking ID must parse as a GUID; when it does not, the person lookup
            // and the assignment are skipped and only a warning is logged.
            if (!Guid.TryParse(row[COL_INTERNALCPID].ToString(), out userCreditPointsId))
            {
                this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The given internal booking ID ({0}) isn't valid for updating the ExternalId ({1})",
                                                                                                row[COL_INTERNALCPID].ToString(),
                                                                                                externalScorId));
            }
            else if (Veldabex.BizObjects.BOUser.SelectByRegisterNumber(registerNr, this._baseObject.Mandator.Id, out userId))
            {
                // The exchanger's own ID comes first, followed by the internal booking GUID, the
                // external ID, the resolved user, the optional start date and the executing user;
                // the integer result picks the log entry.
                switch (Veldabex.BizObjects.BOCreditPoints.AssignExternalScoreId(this._baseObject.Id, userCreditPointsId, externalScorId, userId, qualificationStart, this._baseObject.ExecutedUser.UserId))
                {
                    case -1:
                        this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The given user ({0}) wasn't found in the system for updating the ExternalId ({1})",
                                                                                                        userId.ToString(),
                                                                                                        externalScorId));
                        ok = false;
                        break;
                    case -2:
                        this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("The given ExternalId was null or empty for updating the user ({0})",
                                                                                                        userId.ToString()));
                        ok = false;
                        break;
                    case -3:
                        this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("The given ExternalId was null or empty for updating the user ({0})",
                                                                                                        userId.ToString()));
                        ok = false;
                        break;
                    // Zero is the only result logged as a successful update and the only one that
                    // sets ok to true.
                    case 0:
                        this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("The given ExternalId ({0}) was successfully updated for the user ({1})",
                                                                                                        externalScorId,
                                                                                                        userId.ToString()));
                        ok = true;
                        break;
                    // Unlisted results write no log entry and leave ok false, whereas the
                    // cancellation reader counts them as success.
                    default:
                        break;
                }
            }
            else
            {
                this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The given registernumber ({0}) wasn't found in the system for updating the ExternalId ({1})",
                                                                                                registerNr,
                                                                                                externalScorId));
                ok = false;
            }

            return ok;

        }
        #endregion
    }
}
