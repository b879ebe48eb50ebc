/*
 * Reads a user-feedback CSV into a fixed six-column table and stores external ids on users. For
 * each row it assigns the value in column 0 as the external id of the user whose numeric id is in
 * column 4, through BOUser.AssignExternalId. The constructor turns on header skipping and builds
 * the table, and WriteFeedback walks all rows and reports false if any assignment fails.
 */
using System;
using System.Data;
using Veldabex.BizObjects;

namespace PrilaVia
{
    class UserLogicReader : BaseLogicImporter
    {
        #region private const int definitions

        /// <summary>
        /// Column positions in the layout from CreateDataStructure: 0 is gut beraten-ID and 4 is
        /// Internes Personenkennzeichen. Reordering columns there breaks these indexes.
        /// </summary>
        private const int COL_VERMITTLERID = 0;
        private const int COL_USERID = 4;

        #endregion private const int definitions

        #region initialization

        public UserLogicReader(ExchangerBase baseObject, string exchangerLogic)
            : base(baseObject, exchangerLogic)
        {
            // The table is built in the constructor, so _dtData exists from construction on.
            this._ignoreHeader = true;
            this.CreateDataStructure();
        } // endproc

        #endregion initialization

        #region override methods

        /// <summary>
        /// Each call replaces _dtData with a new empty table and returns it. The four string
        /// columns are capped at 200 characters, and both date columns are typed DateTime.
        /// </summary>
        internal override DataTable CreateDataStructure()
        {
            this._dtData = new DataTable();

            DataColumn dcTmp = new DataColumn();
            dcTmp.DataType = System.Type.GetType("System.String");
            dcTmp.ColumnName = "gut beraten-ID";
            dcTmp.Caption = dcTmp.ColumnName;
            dcTmp.MaxLength = 200;
            this._dtData.Columns.Add(dcTmp);

            dcTmp = new DataColumn();
            dcTmp.DataType = System.Type.GetType("System.String");
            dcTmp.ColumnName = "Vorname";
            dcTmp.Caption = dcTmp.ColumnName;
            dcTmp.MaxLength = 200;
            this._dtData.Columns.Add(dcTmp);

            dcTmp = new DataColumn();
            dcTmp.DataType = System.Type.GetType("System.String");
            dcTmp.ColumnName = "Nachname";
            dcTmp.Caption = dcTmp.ColumnName;
            dcTmp.MaxLength = 200;
            this._dtData.Columns.Add(dcTmp);

            dcTmp = new DataColumn();
            dcTmp.DataType = System.Type.GetType("System.DateTime");
            dcTmp.ColumnName = "Geburtsdatum";
            dcTmp.Caption = dcTmp.ColumnName;
            this._dtData.Columns.Add(dcTmp);

            dcTmp = new DataColumn();
            dcTmp.DataType = System.Type.GetType("System.String");
            dcTmp.ColumnName = "Internes Personenkennzeichen";
            dcTmp.Caption = dcTmp.ColumnName;
            dcTmp.MaxLength = 200;
            this._dtData.Columns.Add(dcTmp);

            dcTmp = new DataColumn();
            dcTmp.DataType = System.Type.GetType("System.DateTime");
            dcTmp.ColumnName = "Anlage Datum";
            dcTmp.Caption = dcTmp.ColumnName;
            this._dtData.Columns.Add(dcTmp);

            return this._dtData;
        } // endproc

        internal override bool WriteFeedback()
        {
            bool returnBool = false;

            // A null _dtData gives false, and an empty table gives true with only an info log.
            // Otherwise the result is true only if every row succeeds; the loop keeps going after
            // a failure, so every row is attempted.
            if (this._dtData != null)
            {
                returnBool = true;
                if (this._dtData.Rows.Count > 0)
                {
                    foreach (DataRow row in this._dtData.Rows)
                    {
                        if (!this.WriteIdToUser(row))
                            returnBool = false;
                    } // endfor
                }
                else
                {
                    this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, "No entries found for performing this operation WriteFeedback() for UserCreation");
                } // endif
            } // endif

            return returnBool;
        } // endproc

        #endregion override methods

        #region GdvUserFeedback methods
        
        private bool WriteIdToUser(DataRow row)
        {
            int returnValue = -1;
            bool retVal = true;

            // int.Parse throws on an empty or non-numeric user id, and nothing in this class
            // catches it, so the remaining rows are not processed.
            int userid = int.Parse(row[COL_USERID].ToString());
            string externalid = row[COL_VERMITTLERID].ToString();

            returnValue = BOUser.AssignExternalId(userid, externalid);
           
            // -2 is logged as an empty external id and -1 as an unknown user, and both count as
            // failure. Any other return value counts as success.
            if (returnValue != -2)
            {
                if (returnValue == -1)
                {
                    this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN,
                        String.Format("The given user ({0}) wasn't found in the system for updating the ExternalId ({1})", userid.ToString(), externalid));
                    retVal = false;
                }
            }
            else
            {
                this._baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO,
                    String.Format("The given ExternalId was null or empty for updating the user ({0})", userid.ToString()));
                retVal = false;
            }
            
            return retVal;

        } // endproc

        #endregion GdvUserFeedback methods
    }
}
