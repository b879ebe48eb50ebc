/*
 * Exports GDV credit-point bookings into a table in one of two layouts, chosen by the storno flag:
 * new bookings with person, course, dates, learning type, learning content and minutes, or
 * cancellations with the external booking id. CreateDataStructure builds the columns and
 * AddRowToTable fills one row per source record. Both must see the same storno flag and simulation
 * setting, or a missing column makes AddRowToTable fail. Contact person data is loaded from the
 * first record and reused for later rows. After export, markRowAsExported flags each source record
 * unless the run is a simulation.
 */
using System;
using System.Linq;
using System.Data;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Export;
using WELRODOR.Utils;
using PrilaVia.Objects;

namespace PrilaVia {
    class CreditPointLogicWriter : BaseLogicExporter {
        /// <summary>
        /// True selects the cancellation layout and is passed to GetGdvScores by
        /// RetrieveCreditPoints.
        /// </summary>
        private Boolean _isStorno;
        const string COL_SCOREBOOKINGID = "scorebooking_id";

        public CreditPointLogicWriter(ExchangerBase baseObject, Boolean isStorno, Guid qualificationId)
            : base(baseObject, qualificationId) {
            _isStorno = isStorno;
        }

        /// <summary>
        /// Stays false after a failed load, so the next row tries again. Once true, the cached
        /// values below are used for every remaining row. Until then the fields hold empty strings,
        /// and rows written after a failed load get those.
        /// </summary>
        bool _ContactDataLoaded = false;
        string _ContactFirstname = string.Empty;
        string _ContactLastname = string.Empty;
        string _ContactEmail = string.Empty;
        string _ContactPhone = string.Empty;
        string _ContactTitle = string.Empty;
        /// <summary>
        /// Copies the contact person from the item into the cached fields. It returns false and
        /// logs a warning when loading returns false or throws, and then leaves the earlier values
        /// unchanged.
        /// </summary>
        private bool LoadMandatorContactData(Mandator mandator, GdVUserCreditPoint item) {
            var returnValue = false;

            try {
                if (item.LoadContactData(mandator)) {
                    _ContactTitle = item.ContactPersonTitle;
                    _ContactFirstname = item.ContactPersonFirstname;
                    _ContactLastname = item.ContactPersonLastname;
                    _ContactPhone = item.ContactPersonPhone;
                    _ContactEmail = item.ContactPersonEMail;

                    returnValue = true;
                }
            } catch (Exception e) {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, e.ToString());
                returnValue = false;
            }

            if (!returnValue)
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, "While trying to retrieving the default ContactData for the scores, an error occured! Empty information will be used.");

            return returnValue;
        }

        internal override Boolean AddRowToTable(DataRow row, Mandator mandator, DataTable table) {
            Boolean returnValue = false;
            Boolean addRow = true;
            GdVUserCreditPoint scoreBookingItem = null;

            scoreBookingItem = new GdVUserCreditPoint(row);

            if (!_ContactDataLoaded)
                _ContactDataLoaded = LoadMandatorContactData(mandator, scoreBookingItem);

            // NewRow takes the table's columns, so a column missing from the layout makes an
            // assignment throw; the catch logs that as ERROR and returns false.
            DataRow exportRow = table.NewRow();
            try {
                // The INFO column only exists in simulation tables; see CreateDataStructure.
                if (_baseObject.SimulateExporter) {
                    exportRow["INFO"] = mandator.ResourceString("GDV.Export.SimulationInformation");
                }
                if (!_isStorno) {
                    exportRow["Name"] = scoreBookingItem.Lastname;
                    exportRow["Vorname"] = scoreBookingItem.Firstname;
                    exportRow["Geburtsdatum (oder internes Personenkennzeichen)"] = scoreBookingItem.UserId;
                } else
                    exportRow["WBD-Buchungs-ID"] = scoreBookingItem.ExternalId;

                exportRow["gut beraten-ID"] = scoreBookingItem.AgentId;
                if (!_isStorno) {
                    exportRow["Name der Bildungsmaßnahme"] = scoreBookingItem.Title;
                    // Dates are written as text in day.month.year form, with a two-digit day and
                    // month.
                    exportRow["Von"] = scoreBookingItem.StartDate.ToString("dd.MM.yyyy");
                    exportRow["Bis"] = scoreBookingItem.EndDate.ToString("dd.MM.yyyy");

                    exportRow["Lernform"] = scoreBookingItem.LearningType(mandator);
                    exportRow["Lerninhalt"] = scoreBookingItem.LearningContent(mandator);

                    exportRow["Bildungszeit in Minuten"] = scoreBookingItem.EducationTime;

                    exportRow["interne Buchungs-ID"] = scoreBookingItem.ExportId.ToString();
                }
                exportRow["Ansprechpartner Titel"] = _ContactTitle;
                exportRow["Ansprechpartner Vorname"] = _ContactFirstname;
                exportRow["Ansprechpartner Nachname"] = _ContactLastname;
                exportRow["Ansprechpartner Telefon"] = _ContactPhone;
                exportRow["Ansprechpartner E-Mail"] = _ContactEmail;

                // The row is built in full before these checks. A blank agent id drops it, with a
                // log line naming the record.
                if (scoreBookingItem.AgentId.Trim().Equals(string.Empty)) {
                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO,
                     string.Format("The given CreditPoint ({0} - Education Time: {1}) will not be part of the export, due of missing gutberatenId for the User {2}",
                     scoreBookingItem.Id.ToString(), scoreBookingItem.EducationTime.ToString(), scoreBookingItem.UserId.ToString()));
                    addRow = false;
                }
                // A negative education time needs an external id. Example: -30 minutes with a
                // blank external id is dropped, while -30 with an id, or 30 without one, is kept
                // if an agent id is present.
                if (scoreBookingItem.ExternalId.Trim().Equals(string.Empty) && scoreBookingItem.EducationTime < 0) {
                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO,
                            string.Format("The given CreditPoint ({0} - Education Time: {1}) will not be part of the export, due of missing External Reference Id for the User {2}",
                            scoreBookingItem.Id.ToString(), scoreBookingItem.EducationTime.ToString(), scoreBookingItem.UserId.ToString()));
                    addRow = false;
                }


                // Returns true only when the row was added; skipped rows return false without an
                // error being logged.
                if (addRow) {
                    table.Rows.Add(exportRow);
                    returnValue = true;
                }
            } catch (Exception e) {
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.ERROR, e.ToString());
                returnValue = false;
            }


            return returnValue;
        }

        internal DataTable RetrieveCreditPoints(Mandator mandator) {
            // Fetches at most Exchanger.MaxRecords bookings for this exchanger, either new or
            // cancelled according to _isStorno.
            DataTable rows = BOCreditPoints.GDV.GetGdvScores(mandator, this._baseObject.Id, _isStorno, this._baseObject.Exchanger.MaxRecords);

            return rows;
        }

        internal override Boolean markRowAsExported(System.Data.DataRow row) {
            Guid scoreBookingId = Guid.Empty;

            //get from datarow
            scoreBookingId = new Guid(row[COL_SCOREBOOKINGID].ToString());

            if (this._baseObject.SimulateExporter == true)
                return true;

            // An empty id returns false without calling MarkScoreAsExported.
            return scoreBookingId == Guid.Empty ? false :
                BOCreditPoints.MarkScoreAsExported(this._baseObject.Id, scoreBookingId, _baseObject.ExecutedUser.UserId);
        }

        /// <summary>
        /// Column order is INFO (only in simulation), the person columns or the cancellation id,
        /// the agent id, the course columns for new bookings, then the five contact columns.
        /// Example: a non-simulated cancellation table has WBD-Buchungs-ID, gut beraten-ID and the
        /// contact columns, seven in all.
        /// </summary>
        internal override DataTable CreateDataStructure() {
            DataTable exportDt = new DataTable();

            if (_baseObject.SimulateExporter) {
                exportDt.Columns.Add("INFO", typeof(string));
            }

            if (!_isStorno) {
                exportDt.Columns.Add("Name", typeof(string));
                exportDt.Columns.Add("Vorname", typeof(string));
                exportDt.Columns.Add("Geburtsdatum (oder internes Personenkennzeichen)", typeof(string));
            } else
                exportDt.Columns.Add("WBD-Buchungs-ID", typeof(string));

            exportDt.Columns.Add("gut beraten-ID", typeof(string));
            if (!_isStorno) {
                exportDt.Columns.Add("Name der Bildungsmaßnahme", typeof(string));
                exportDt.Columns.Add("Von", typeof(string));
                exportDt.Columns.Add("Bis", typeof(string));

                exportDt.Columns.Add("Lernform", typeof(string));
                exportDt.Columns.Add("Lernform Text", typeof(string));
                exportDt.Columns.Add("Lerninhalt", typeof(string));
                exportDt.Columns.Add("Lerninhalt Text", typeof(string));

                // This is the only non-string column, so the education time is stored as an int.
                exportDt.Columns.Add("Bildungszeit in Minuten", typeof(int));
                exportDt.Columns.Add("interne Buchungs-ID", typeof(string));
            }
            exportDt.Columns.Add("Ansprechpartner Titel", typeof(string));
            exportDt.Columns.Add("Ansprechpartner Vorname", typeof(string));
            exportDt.Columns.Add("Ansprechpartner Nachname", typeof(string));
            exportDt.Columns.Add("Ansprechpartner Telefon", typeof(string));
            exportDt.Columns.Add("Ansprechpartner E-Mail", typeof(string));

            return exportDt;
        }



    }
}
