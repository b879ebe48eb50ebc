/*
 * Reads booking-cancellation rows into a four-column table of text values. For each row, it finds
 * the person by register number within the current mandator and asks the credit-point layer to
 * record the cancellation against the external booking ID. The constructor marks the header row as
 * skipped and builds the table at once, so _dtData exists before any rows are added. WriteFeedback
 * walks every row through WriteCancelationForBookingId, which logs each failure and reports it as
 * false without stopping the loop. The COL_ constants index positions in the table built by
 * CreateDataStructure, so the two must be kept in step.
 */
using System;
using System.Data;

namespace PrilaVia
{
    internal class CreditPointCancelationLogicReader : BaseLogicImporter
    {
        #region Constructors

        /// <summary>
        /// Column positions read from each row; index 2, the internal person ID, is held in the
        /// table but not read here.
        /// </summary>
        private const int COL_VVID                  = 1;
        private const int COL_CPPID                 = 0;
        private const int COL_QUALIFICATIONSTART    = 3;

        /// <summary>
        /// Header skipping is set before the structure is built, and CreateDataStructure assigns a
        /// new table, so calling it again later would discard rows already loaded.
        /// </summary>
        public CreditPointCancelationLogicReader(ExchangerBase baseObject, string exchangerLogic)
            : base(baseObject, exchangerLogic)
        {
            this._ignoreHeader = true;
            CreateDataStructure();
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Builds the columns in the order the COL_ constants expect: booking ID at 0, register
        /// number at 1, internal person ID at 2, account start at 3. The first three are limited to
        /// 200 characters, and the account start is kept as nullable text that is parsed per row.
        /// </summary>
        internal override DataTable CreateDataStructure()
        {
            _dtData = new DataTable();

            DataColumn dataColCppId = new DataColumn();
            dataColCppId.DataType = typeof(string);
            dataColCppId.ColumnName = "WBD-Buchungs-ID";
            dataColCppId.Caption = dataColCppId.ColumnName;
            dataColCppId.MaxLength = 200;
            _dtData.Columns.Add(dataColCppId);

            DataColumn dataColgutBeratenID = new DataColumn();
            dataColgutBeratenID.DataType = typeof(string);
            dataColgutBeratenID.ColumnName = "gut beraten-ID";
            dataColgutBeratenID.Caption = dataColgutBeratenID.ColumnName;
            dataColgutBeratenID.MaxLength = 200;
            _dtData.Columns.Add(dataColgutBeratenID);

            DataColumn dataColInternalPid = new DataColumn();
            dataColInternalPid.DataType = typeof(string);
            dataColInternalPid.ColumnName = "Internes Personenkennzeichen";
            dataColInternalPid.Caption = dataColInternalPid.ColumnName;
            dataColInternalPid.MaxLength = 200;
            _dtData.Columns.Add(dataColInternalPid);

            DataColumn dataColKontobeginn = new DataColumn();
            dataColKontobeginn.DataType = typeof(string);
            dataColKontobeginn.ColumnName = "Kontobeginn";
            dataColKontobeginn.AllowDBNull = true;
            dataColKontobeginn.Caption = dataColKontobeginn.ColumnName;
            _dtData.Columns.Add(dataColKontobeginn);

            return _dtData;

        }

        /// <summary>
        /// Returns false when no table exists or when at least one row failed, and true for an
        /// empty table, which only logs an info line. For example, three rows where the second
        /// fails are all processed and the result is false.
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
                        // The failure is recorded rather than returned, so every later row is
                        // still attempted.
                        if (!WriteCancelationForBookingId(row)) ok = false;
                    }
                }
                else
                {
                    this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, "No entries found for performing this operation WriteFeedback() for CancelingEducationTime");
                }
            }

            return ok;
        }

        #endregion

        #region Private methods
        /// <summary>
        /// Returns true unless the register number is unknown or the assignment call returns -1, -2
        /// or -3; any other return value counts as success.
        /// </summary>
        private bool WriteCancelationForBookingId(DataRow row)
        {
            bool ok = true;

            int userId;

            string cppId = row[COL_CPPID].ToString();
            // Trimmed so spaces around the register number in the source do not defeat the lookup;
            // the booking ID above is passed on as read.
            string registerNr = row[COL_VVID].ToString().Trim();
            DateTime qualificationStart;
            DateTime? effectiveQualificationStart = null;

            // A null cell and text that is not a date both leave the start as null, so the row is
            // still processed, only without a qualification start.
            if (row[COL_QUALIFICATIONSTART] != System.DBNull.Value)
            {
                if (DateTime.TryParse(row[COL_QUALIFICATIONSTART].ToString(), out qualificationStart))
                {
                    effectiveQualificationStart = qualificationStart;
                }
            }

            // The lookup is scoped to the current mandator, so a register number belonging to
            // another mandator is reported as not found; userId is only used inside this branch.
            if (Veldabex.BizObjects.BOUser.SelectByRegisterNumber(registerNr, this._baseObject.Mandator.Id, out userId))
            {
                // Besides the booking ID and user, the call gets the exchanger's qualification and
                // the ID of the user running the import; its integer result picks the log entry
                // below.
                switch (Veldabex.BizObjects.BOCreditPoints.GDV.AssignCancelationExternalScoreId(cppId, 
                                                                                               userId,
                                                                                               this._baseObject.QualificationId,
                                                                                               effectiveQualificationStart,
                                                                                               this._baseObject.ExecutedUser.UserId))
                {
                    case -1:
                        this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The given user ({0}) wasn't found in the system for updating the ExternalId ({1})",
                                                                                                        userId.ToString(),
                                                                                                        cppId));
                        ok = false;
                        break;
                    case -2:
                        this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("The given ExternalId was null or empty for updating the user ({0})",
                                                                                                        userId.ToString()));
                        ok = false;
                        break;
                    case -3:
                        this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The given ExternalId was null or empty for updating the user ({0})",
                                                                                                        userId.ToString()));
                        ok = false;
                        break;
                    // Unlisted results leave ok true.
                    default:
                        break;
                }
            }
            else
            {
                this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("The given registernumber ({0}) wasn't found in the system for updating the ExternalId ({1})",
                                                                                                registerNr,
                                                                                                cppId));
                ok = false;
            }

            return ok;

        }
        #endregion
    }
}
