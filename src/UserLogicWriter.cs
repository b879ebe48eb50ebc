/*
 * Builds the CSV rows for a user export in one of two layouts chosen at construction. New-user
 * rows carry the two consent flags and TP Service. Update rows instead add gut beratenID at the
 * front and Synchonisationsstrategie at the end. RetrieveUsers fetches candidates, and
 * AddRowToTable writes each one into a table made by CreateDataStructure on the same instance, so
 * the column sets match. Flags are written as Ja or Nein and birthdays as dd.MM.yyyy.
 */
using System;
using System.Collections;
using System.Data;
using Veldabex.BizObjects;
using Veldabex.Export;
using Veldabex.Export.Helper;
using PrilaVia.Objects;
namespace PrilaVia
{
    class UserLogicWriter : BaseLogicExporter
    {

        #region internal fields

        /// <summary>
        /// Set once in the constructor; the last execution date is used only by update exports.
        /// </summary>
        private DateTime? _dtLastExecution = null;
        private bool _isNewUser = true;

        #endregion internal fields

        #region initialization

        public UserLogicWriter(ExchangerBase baseObject, bool newUser, Guid qualificationId, DateTime? lastExecution)
            : base(baseObject, qualificationId)
        {
            _isNewUser = newUser;
            _dtLastExecution = lastExecution;
        }

        #endregion

        #region override methods

        internal override DataTable CreateDataStructure()
        {
            DataTable dtData = new DataTable();

            // In simulation mode an INFO column comes first, and AddRowToTable fills it with the
            // mandator's simulation notice.
            if (_baseObject.SimulateExporter)
                dtData.Columns.Add("INFO");
            
            // The order of the Add calls is the CSV column order, so the conditional columns have
            // to stay in these positions to match AddRowToTable.
            if (!this._isNewUser)
                dtData.Columns.Add("gut beratenID");

            dtData.Columns.Add("Anrede");
            dtData.Columns.Add("Titel");
            dtData.Columns.Add("Vorname");
            dtData.Columns.Add("Nachname");
            dtData.Columns.Add("Namenszusatz");
            dtData.Columns.Add("Geburtsdatum");
            dtData.Columns.Add("Authentifizierungs-E-Mail");
            dtData.Columns.Add("Authentifizierungs-Telefonnummer");
            dtData.Columns.Add("Länderkennzeichen");
            dtData.Columns.Add("Postleitzahl");
            dtData.Columns.Add("Ort");
            dtData.Columns.Add("Straße");
            dtData.Columns.Add("Hausnummer");
            dtData.Columns.Add("Adresskennzeichen");            
            dtData.Columns.Add("Freitext");
            dtData.Columns.Add("E-Mail-Adresse");
            dtData.Columns.Add("Telefonnummer");
            dtData.Columns.Add("Mobilfunknummer");
            dtData.Columns.Add("URL");
          
            if (_isNewUser)
            {
                dtData.Columns.Add("Datenübermittlungskennzeichen");
                dtData.Columns.Add("Datenschutzkennzeichen");
            }

            dtData.Columns.Add("RegisterEintrag");
            dtData.Columns.Add("Personenkreis");
            dtData.Columns.Add("Personenkreis Text");
            dtData.Columns.Add("Benachrichtigung per E-Mail");

            if (_isNewUser)
            {
                dtData.Columns.Add("TP Service");
            }

            dtData.Columns.Add("Internes Personenkennzeichen");

            if (!this._isNewUser)
                dtData.Columns.Add("Synchonisationsstrategie");

            return dtData;
        }

        internal DataTable RetrieveUsers(Mandator mandator, bool onlyUsersWithScore)
        {
            // New-user exports pass null instead of the last execution date; onlyUsersWithScore
            // and MaxRecords are passed through unchanged.
            return BOUser.GDV.GetGdvUsers(mandator, _qualificatonId, _isNewUser==true ? null : _dtLastExecution, _baseObject.Exchanger.MaxRecords, onlyUsersWithScore);
        }

        internal override bool AddRowToTable(DataRow row, Mandator mandator, DataTable table)
        {
            bool returnBool = false;
            string missingFields = string.Empty;
            GdVUser tmpUser = new GdVUser(row);
           
            // A user whose extended data does not load is not added, and the method returns false.
            // Missing mandatory fields only log a warning, and the row is still added.
            if (tmpUser.loadExtendedData(mandator))
            {
                if (!tmpUser.checkMandatoryFields(this._isNewUser, out missingFields))
                {
                    _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, String.Format("Missing mandatory fields ({0}) for user ({1})", missingFields, tmpUser.ToString()));
                }

                DataRow addRow = table.NewRow();

                if (_baseObject.SimulateExporter)
                    addRow["INFO"] = mandator.ResourceString("GDV.Export.SimulationInformation");                

                if (!this._isNewUser)
                    addRow["gut beratenID"] = tmpUser.AgentId; //[gut beratenID]

                addRow["Anrede"] = tmpUser.Salutation;
                addRow["Titel"] = tmpUser.Title;
                addRow["Vorname"] = tmpUser.Firstname;
                addRow["Nachname"] = tmpUser.Lastname;
                addRow["Namenszusatz"] = ""; //our users don't have a suffix ?
                // A missing birthday leaves Geburtsdatum unset; 5 March 1980 is written as
                // 05.03.1980.
                if (tmpUser.Birthday.HasValue)
                    addRow["Geburtsdatum"] = ((DateTime)tmpUser.Birthday).ToString("dd.MM.yyyy");
                addRow["Authentifizierungs-E-Mail"] = tmpUser.AuthentificationMail;
                addRow["Authentifizierungs-Telefonnummer"] = tmpUser.AuthentificationPhone;
                addRow["Länderkennzeichen"] = tmpUser.ContactData.CountryValue.ToString();
                addRow["Postleitzahl"] = tmpUser.ContactData.ZipCode;
                addRow["Ort"] = tmpUser.ContactData.Town;
                // Street and number default to a single space and are replaced only by non-empty
                // values, so neither column is exported as empty text.
                addRow["Straße"] = " ";
                addRow["Hausnummer"] = " ";
                if (!String.IsNullOrEmpty(tmpUser.ContactData.Street))
                    addRow["Straße"] = tmpUser.ContactData.Street;
                if (!String.IsNullOrEmpty(tmpUser.ContactData.Number))
                    addRow["Hausnummer"] = tmpUser.ContactData.Number;

                // The setting key is built from Type.GetHashCode(): a hash code of 2 looks up
                // CreditPoints.ContactType.2.ExportKey. A missing key or null settings leave
                // Adresskennzeichen empty.
                Hashtable mappingTable = mandator.GetAllSettings();                
                addRow["Adresskennzeichen"] = string.Empty;
                if (mappingTable != null)
                {
                    if (mappingTable.ContainsKey(String.Format("CreditPoints.ContactType.{0}.ExportKey", tmpUser.ContactData.Type.GetHashCode())))
                        addRow["Adresskennzeichen"] = mappingTable[String.Format("CreditPoints.ContactType.{0}.ExportKey", tmpUser.ContactData.Type.GetHashCode())];                        
                }
                
                addRow["Freitext"] = "";
                // E-Mail-Adresse repeats the authentication mail, not an address from the contact
                // data.
                addRow["E-Mail-Adresse"] = tmpUser.AuthentificationMail;
                addRow["Telefonnummer"] = tmpUser.ContactData.Phone;
                addRow["Mobilfunknummer"] = tmpUser.ContactData.Mobile;
                addRow["URL"] = "";

                if (this._isNewUser)
                {
                    // Only a value equal to true gives Ja; false gives Nein, and so does null if
                    // the property is nullable.
                    addRow["Datenübermittlungskennzeichen"] = tmpUser.TransmitionFlag == true ? "Ja" : "Nein";
                    addRow["Datenschutzkennzeichen"] = tmpUser.ProtectionFlag == true ? "Ja" : "Nein";
                }

                addRow["RegisterEintrag"] = "";
                addRow["Personenkreis"] = tmpUser.AgentStatus(mandator);
                addRow["Personenkreis Text"] = "";
                addRow["Benachrichtigung per E-Mail"] = tmpUser.EMailNotification == true ? "Ja" : "Nein";

                if (this._isNewUser)
                {
                    addRow["TP Service"] = tmpUser.TPService == true ? "Ja" : "Nein";
                }

                addRow["Internes Personenkennzeichen"] = tmpUser.UserId.ToString();
   
                if (!this._isNewUser)
                    addRow["Synchonisationsstrategie"] = "1";

                table.Rows.Add(addRow);
                // True is returned only after the row has been appended to table.
                returnBool = true;
            } //endif

            return returnBool;
        } // endproc

        #endregion override methods
    }
}
