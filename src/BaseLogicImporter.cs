using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;

namespace PrilaVia {
    /// <summary>
    /// Base for one feedback import: reads a ';' delimited CSV into _dtData, whose columns come
    /// from the subclass.
    /// </summary>
    abstract class BaseLogicImporter {
        protected DataTable _dtData;

        protected const char DELIMITER = ';';
        protected bool _ignoreHeader;
        /// <summary>
        /// The file's header, by which the fields of each line are matched to the columns.
        /// </summary>
        private string[] _headerLine;
        protected string _exchangerLogic = string.Empty;

        protected ExchangerBase _baseObject;

        internal BaseLogicImporter(ExchangerBase baseObject, String exchangerLogic) {
            _baseObject = baseObject;
            this._exchangerLogic = exchangerLogic;
        }

        internal abstract DataTable CreateDataStructure();
        internal virtual void AddErrorMessage(ref DataRow errorRow, string soapError) {
            errorRow["Fehler"] = GetFaultString(soapError);
            errorRow["Supportinformation"] = soapError;
        }

        /// <summary>
        /// Function for reading the faultstring from a xml element based on a given 
        /// string. Needed as .Net framework native xml functions need to be extendet
        /// (at least 3.5) for this, but other project don't use this framework, so
        /// we do it manually at this point
        /// </summary>
        /// <param name="soapError">Entire element in xml format</param>
        /// <returns>The text of the faultstring element</returns>
        private string GetFaultString(string soapError) {
            try {
                var soapErrorTag = "faultstring";
                int faultStringIndex = soapError.IndexOf("<" + soapErrorTag + ">", 0);

                // Takes the text between the first opening and closing faultstring tags; any
                // failure, including a missing tag, yields an empty string.
                return soapError.Substring(faultStringIndex + soapErrorTag.Length + 2, soapError.IndexOf("</" + soapErrorTag + ">", 0) - faultStringIndex - soapErrorTag.Length - 2);
            } catch (Exception) {
                return string.Empty;
            }
        }

        /// <summary>
        /// Appends the two error columns to an existing table, or to a new one when null; calling
        /// it twice throws because the names already exist.
        /// </summary>
        internal void CreateErrorDataStructure(ref DataTable data) {
            if (data == null)
                data = new DataTable();

            DataColumn col = new DataColumn();
            col.ColumnName = "Fehler";
            col.DataType = typeof(string);

            col.AllowDBNull = true;
            col.Caption = col.ColumnName;
            data.Columns.Add(col);

            col = new DataColumn();
            col.ColumnName = "Supportinformation";
            col.DataType = typeof(string);

            col.AllowDBNull = true;
            col.Caption = col.ColumnName;
            data.Columns.Add(col);
        }

        internal abstract Boolean WriteFeedback();

        private Boolean isValidCSVFile(String[] firstCSVLine) {
            bool returnValue = false;
            var errorMsg = string.Empty;

            // Extra header columns are accepted and only logged; fewer columns than expected
            // reject the file.
            if (firstCSVLine.Length >= _dtData.Columns.Count) {
                returnValue = true;
                foreach (var item in firstCSVLine) {
                    if (!_dtData.Columns.Contains(item)) {
                        errorMsg = string.Format("Given column of the header '{0}' doesn't exist in the expected list of header columns! Column will be ignored!", item);
                        _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("Extended Input File for {0}: {1}",
                            this._exchangerLogic, errorMsg));
                        errorMsg = string.Empty;
                    }
                }
            } else {
                errorMsg = string.Format("Number of columns ({0}) in the input file is smaller than expected ({1})!",
                        firstCSVLine.Length, _dtData.Columns.Count);
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("Invalid Input File for {0} because of: {1}",
                    this._exchangerLogic, errorMsg));
            }


            return returnValue;
        }

        public Boolean ReadCSVFile(StreamReader inputStream) {
            int cntLoadedFiles = 0;
            // Stays -1 for a null stream, so the result can only be true if the table happens to
            // hold -1 rows, which it never does.
            int cntImportedFiles = -1;

            if (inputStream != null) {
                inputStream.BaseStream.Seek(0, SeekOrigin.Begin);

                cntImportedFiles = 0;
                TextFieldParser csvReader = new TextFieldParser(inputStream);
                csvReader.Delimiters = new string[] { BaseLogicImporter.DELIMITER.ToString() };
                csvReader.TextFieldType = FieldType.Delimited;
                csvReader.HasFieldsEnclosedInQuotes = true;

                while (!csvReader.EndOfData) {
                    // Read current line fields, pointer moves to the next line.
                    cntLoadedFiles = cntLoadedFiles + 1;
                    String[] fields = csvReader.ReadFields();

                    if (!this._ignoreHeader) {
                        //verify line before adding
                        if (isValidCSVLine(fields, cntLoadedFiles)) {
                            try {
                                cntImportedFiles = cntImportedFiles + 1;
                                List<object> fieldsTemp = fields.ToList<object>();
                                // Fields are matched to the columns by header name, so extra
                                // header columns are ignored; a column the header doesn't name
                                // takes the field at its position. Extra trailing fields are
                                // dropped so the row fits the column count.
                                if (_headerLine != null)
                                    fieldsTemp = _dtData.Columns.Cast<DataColumn>().Select(c => (object)fields[FieldIndex(c)]).ToList();
                                while (fieldsTemp.Count > _dtData.Columns.Count)
                                    fieldsTemp.RemoveAt(fieldsTemp.Count - 1);
                                _dtData.Rows.Add(fieldsTemp.ToArray());

                            } catch (Exception e) {
                                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.WARN, string.Format("Reading LINE {0} failed due of invalid data: ({1})",
                                cntLoadedFiles, e.Message));
                            }
                        }
                    } else {
                        // Only the first line is treated as header when _ignoreHeader was set;
                        // returns false before any data row if the structure cannot be built or
                        // the header is too short.
                        _headerLine = fields;
                        _dtData = DetectStructureFromHeader(fields);
                        if (_dtData == null || !isValidCSVFile(fields))
                            return false;
                    }
                    this._ignoreHeader = false;
                }
            }

            // True only when every counted line was really added; a failed Rows.Add was already
            // counted and so makes this false.
            return _dtData.Rows.Count == cntImportedFiles;
        }

        /// <summary>
        /// Position of the column's field in a line: where the header names the column, else the
        /// column's own position.
        /// </summary>
        protected int FieldIndex(DataColumn column) {
            int index = Array.IndexOf(_headerLine, column.ColumnName);
            return index >= 0 ? index : column.Ordinal;
        }

        /// <summary>
        /// method can be overruled by any kind of inherited class, but at least it should
        /// be executed by the inherited object
        /// </summary>
        protected virtual Boolean isValidCSVLine(String[] inputLine, int currentLine) {
            Boolean returnValue = true;

            // Blank lines, or lines of empty fields, are rejected.
            if (inputLine == null || inputLine.Length == 0 || string.IsNullOrEmpty(string.Join("", inputLine).Trim()))
                returnValue = false;

            // Runs even when inputLine is null and would throw then, because the null check above
            // does not return.
            if (inputLine.Length < _dtData.Columns.Count)
                returnValue = false;

            if (!returnValue) {
                string info = string.Join(DELIMITER.ToString(), inputLine);
                _baseObject.writeLog(ExchangerBase.ExchangerLogLevels.INFO, string.Format("LINE {0} is not valid for this Import: ({1})",
                    currentLine, string.IsNullOrEmpty(info) ? "Empty Line" : info));
            }

            return returnValue;
        }

        /// <summary>
        /// read the imported Datatable (normally only provides a valid result after the user has successfully executed the import)
        /// </summary>
        public DataTable ImportedData { get { return this._dtData; } }

        /// <summary>
        /// Default keeps the structure set by the subclass and ignores the header.
        /// </summary>
        internal virtual DataTable DetectStructureFromHeader(string[] headerLine) {
            return _dtData;
        }

    }
}
