/*
 * Base class for exchangers that run an export or import for one exchanger and qualification and
 * record each run. Run (a user-triggered CSV run) and JobRun (an unattended web-service run) both
 * mark the exchanger as running in the database, log the start and check preconditions. They then
 * call the subclass's internalLoadData and its run method, log the end, and clear the running flag
 * even when an exception is thrown. UploadFeedbackFile handles a posted feedback file without
 * using the running flag. Messages go through writeLog into log4net and a per-run text buffer, and
 * at the end of a run logExporterEnd records an action log entry and stores the data, the log and
 * any error table as files linked to it.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using Veldabex.Core;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Export;
using WELRODOR.Utils;

namespace PrilaVia {
    abstract class ExchangerBase : IExchanger {
        #region private data


        protected static  log4net.ILog log = log4net.LogManager.GetLogger(typeof(ExchangerBase));

        internal enum ExchangerLogLevels {
            DEBUG = 0,
            INFO = 1,
            WARN = 2,
            ERROR = 3,
            FATAL = 4
        }

        internal enum ExecutionType { CSV = 0, WebService = 1 };

        /// <summary>
        /// Starts as true, so a run is a simulation unless SimulateExporter is set to false;
        /// UploadFeedbackFile sets it to false. While it is true, logExporterEnd records the run as
        /// ExchangerExportSimulation.
        /// </summary>
        protected bool _simulationExporter = true;
        protected Guid _exchangerQualificationId;
        protected String _qualificationName = string.Empty;

        protected DataTable _data;
        protected DataTable _dataError;

        protected AppUser _userId;
        protected Mandator _mandator;
        protected Exchanger _exchanger;
        protected Guid _qualificationId;
        private DateTime _executionStart;
        protected Guid _actionLogId;
        private StreamReader _originalPostFile; // only used for debugging / failure analysis / forensic

        /// <summary>
        /// Holds every non-DEBUG message of the current run. logExporterEnd stores it as the log
        /// file, and the web-service swap replaces it with a fresh buffer.
        /// </summary>
        private StringBuilder _logging = new StringBuilder(500);
        protected ExecutionType _executionType;
        /// <summary>
        /// Unknown stands for an export. It becomes ExchangerImport for feedback uploads and after
        /// the web-service swap, and ExchangerExportSimulation at the end of a simulated run;
        /// writeDataTableToDB uses it to decide whether to store data.
        /// </summary>
        private EnumAction _action = EnumAction.Unknown;
        protected string _preConditionError = string.Empty;
        #endregion


        /// <summary>
        /// This is the internal function that needs to be implemented for the data preperation
        /// </summary>
        protected abstract void internalLoadData();

        /// <summary>
        /// This is the function that should be implemented to check for all surrounding conditions
        /// </summary>
        protected abstract bool checkExporterPreconditions(ExecutionType executionType);

        /// <summary>
        /// Just for running the internal logic manually
        /// </summary>
        protected abstract IFileHandler ManualRunImpl(AppUser user);

        /// <summary>
        /// Just for running the logic in a job system environment (without any interaction to a user)
        /// </summary>
        /// <param name="user"></param>
        protected abstract void JobRunImpl(AppUser user);

        /// <summary>
        /// Function to handle the upload of the feedback file
        /// </summary>
        /// <param name="message">if the transaction was not successful, no data will be handled</param>
        protected abstract bool UploadFeedbackFileImpl(StreamReader file, out string message);

        /// <summary>
        /// Resolves the configured exchanger by code key and the id that ties it to the
        /// qualification. GetExchangerId also fills _qualificationName through the ref argument,
        /// which the file names use. An empty id means there is no such combination, and
        /// construction fails with an exception.
        /// </summary>
        protected ExchangerBase(Mandator mandator, String codeKey, Guid qualificationId) {
            _qualificationId = qualificationId;
            _exchanger = mandator.ExchangeManager.AvailableExchangers[codeKey];
            _mandator = mandator;
            _exchangerQualificationId = BOExchanger.GetExchangerId(qualificationId, codeKey, ref _qualificationName);
            if (_exchangerQualificationId.Equals(Guid.Empty))
                throw new Exception(string.Format("Invalid Exchanger Qualification combination. Can't detect the unique Exchanger for the combination ({0} / {1})",
                    qualificationId.ToString(), codeKey));

        }

        private void logExporterStart(AppUser userId) {
            // This start time is the basis for the duration that logExporterEnd logs in
            // milliseconds.
            _executionStart = DateTime.Now;
            _userId = userId;
            this.writeLog(ExchangerLogLevels.INFO, string.Format("Exporter started by user {0} with internal id {1}",
            _userId.FullName, _userId.UserId));
        }
        private void logExporterEnd(ExecutionType type) {
            // Set before logging, so a simulated run is recorded as a simulation and, in
            // web-service runs, its data isn't stored by writeDataTableToDB.
            if (_simulationExporter)
                _action = EnumAction.ExchangerExportSimulation;

            // The int cast truncates the duration to whole milliseconds.
            _actionLogId = _userId.LogAction(this._action,
                string.Format("{0} - Exchanger ({1}) {2} was executed for Qualification {3}",
                type.ToString(),
                _action == EnumAction.ExchangerImport ? "IMPORT" : "EXPORT",
                this._exchanger.Codekey.ToUpper(),
                this._qualificationId.ToString()),
                (int)DateTime.Now.Subtract(_executionStart).TotalMilliseconds, _exchangerQualificationId);

            // Files are stored only when the action log entry exists, because they are linked to
            // its id. The data file is written before the log file, so the log line about storing
            // it ends up in the stored log, but the "Exporter finished" line below does not. The
            // error table applies only to web-service runs that have one, and the last argument is
            // true only when that table has rows.
            if (_actionLogId != Guid.Empty) {
                if (!BOExchanger.CreateExchangerLogEntry(_exchangerQualificationId, _actionLogId, writeDataTableToDB(), writeLogFileToDB(),
                        _executionType == ExecutionType.WebService && _dataError != null ? writeErrorDataTableToDB() : null,
                        _executionType == ExecutionType.WebService && _dataError != null && _dataError.Rows.Count > 0))
                    writeLog(ExchangerLogLevels.ERROR, "Exchanger logging reference for protocol and data couldn't be created!");
            }
            this.writeLog(ExchangerLogLevels.INFO, "Exporter finished");
        }

        /// <summary>
        /// Exporterlogging will be finished for all the previous steps and just the importer part will be logged afterwards
        /// </summary>
        protected void logExporterWebServiceSwap()
        {
            // Closes the export part as its own action log entry with its own files, then starts a
            // new buffer and timer for the import part under the same user. It needs an earlier
            // logExporterStart so that _userId is set.
            logExporterEnd(ExecutionType.WebService);
            _logging = new StringBuilder(500);
            _action = EnumAction.ExchangerImport;
            logExporterStart(_userId);
        }

        internal void writeLog(ExchangerLogLevels level, String msg) {
            // DEBUG goes to log4net only, while every other level is also added to the run's
            // buffer with a timestamp. ERROR and FATAL use a different log4net message text.
            switch (level) {
                case ExchangerLogLevels.DEBUG:
                    log.DebugFormat("Exchanger '{0}' in the Qualification '{1}': {2}", _exchanger.Codekey, _qualificationId.ToString(), msg);
                    break;
                case ExchangerLogLevels.INFO:
                    _logging.AppendLine(string.Format("{0} {1}: {2}", DateTime.Now.ToString(), level.ToString(), msg));
                    log.InfoFormat("Exchanger '{0}' in the Qualification '{1}': {2}", _exchanger.Codekey, _qualificationId.ToString(), msg);
                    break;
                case ExchangerLogLevels.WARN:
                    _logging.AppendLine(string.Format("{0} {1}: {2}", DateTime.Now.ToString(), level.ToString(), msg));
                    log.WarnFormat("Exchanger '{0}' in the Qualification '{1}': {2}", _exchanger.Codekey, _qualificationId.ToString(), msg);
                    break;
                case ExchangerLogLevels.ERROR:
                    _logging.AppendLine(string.Format("{0} {1}: {2}", DateTime.Now.ToString(), level.ToString(), msg));
                    log.ErrorFormat("ERROR occured in {0} with QualificationID {1}: {2}", _exchanger.Codekey, _qualificationId.ToString(), msg);
                    break;
                case ExchangerLogLevels.FATAL:
                    _logging.AppendLine(string.Format("{0} {1}: {2}", DateTime.Now.ToString(), level.ToString(), msg));
                    log.FatalFormat("ERROR occured in {0} with QualificationID {1}: {2}", _exchanger.Codekey, _qualificationId.ToString(), msg);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns the new file id, or null when the upload returns an empty id, and logs either
        /// outcome into the run's buffer.
        /// </summary>
        private Guid? writeFileBinaries(string fileName, string mimeType, byte[] fileContent) {
            Guid fileQualificationId = BOFiles.UploadNewFile(_mandator.Id, fileName,
                            fileName, null, mimeType, BOFiles.FileClasses.IMPORTEXPORT, fileContent, null, _userId.UserId);

            if (fileQualificationId.Equals(Guid.Empty)) {
                writeLog(ExchangerLogLevels.ERROR, string.Format("Given file ({0} / {1} / {2}) couldn't be stored into the database!",
                    fileName, mimeType, fileContent.Length.ToString()));
                return null;
            } else {
                writeLog(ExchangerLogLevels.INFO, string.Format("Given file ({0} / {1} / {2}) was stored into the database with ID {3}!",
                    fileName, mimeType, fileContent.Length.ToString(), fileQualificationId.ToString()));
                return fileQualificationId;
            }
        }

        protected Guid? writeLogFileToDB() {
            string mimeType = "text/plain";
            var fileName = LogFileName();
            byte[] fileContent = null;

            using (MemoryStream memoryStream = new MemoryStream()) {
                // The writer is disposed before ToArray so its buffered text is flushed into the
                // stream; ToArray still works on the closed MemoryStream.
                using (TextWriter tw = new StreamWriter(memoryStream)) {
                    tw.Write(_logging.ToString());
                }
                fileContent = memoryStream.ToArray();
            }

            return writeFileBinaries(fileName, mimeType, fileContent);
        }

        protected Guid? writeDataTableToDB() {
            // Data is stored for every CSV run. For web-service runs it is stored only for the
            // export (action Unknown) or for an import whose exchanger needs feedback. Example: a
            // simulated web-service run has its action set to ExchangerExportSimulation just
            // before this call, so nothing is stored.
            if (_executionType == ExecutionType.CSV ||
                (_executionType == ExecutionType.WebService &&
                ((_action == EnumAction.ExchangerImport && this._exchanger.NeedsFeedback) || _action == EnumAction.Unknown))) {
                string mimeType = "text/comma-separated-values";
                var fileName = ExportFileName();

                // The in-memory table takes precedence over the posted file; with neither present,
                // null is returned.
                if (_data != null) {
                    var fileContent = ConvertDataSetToByteArray(_data);
                    return writeFileBinaries(fileName, mimeType, fileContent);
                }

                if (_originalPostFile != null) {
                    byte[] fileContent = null;
                    using (MemoryStream memoryStream = new MemoryStream()) {
                        // Rewinds the stream so the whole posted file is copied, however far it
                        // had been read.
                        _originalPostFile.BaseStream.Position = 0;

                        _originalPostFile.BaseStream.CopyTo(memoryStream);
                        fileContent = memoryStream.ToArray();
                    }

                    return writeFileBinaries(fileName, mimeType, fileContent);
                }
            }

            return null;
        }

        protected Guid? writeErrorDataTableToDB() {
            string mimeType = "text/comma-separated-values";
            var fileName = ErrorExportFileName();
            if (_dataError != null) {
                var fileContent = ConvertDataSetToByteArray(_dataError);
                return writeFileBinaries(fileName, mimeType, fileContent);
            }

            return null;
        }

        protected string ExportFileName() {
            return _exchanger.ExportFileName.Replace("{QUALIFICATION}", _qualificationName).SafeFileNameString('_');
        }
        protected string ErrorExportFileName() {
            // Example: the qualification name Q1 becomes Q1_NOK in the template, so the error file
            // doesn't share the data file's name.
            return _exchanger.ExportFileName.Replace("{QUALIFICATION}", string.Format("{0}_NOK", _qualificationName)).SafeFileNameString('_');
        }
        protected string LogFileName() {
            return _exchanger.LoggingFileName.Replace("{QUALIFICATION}", _qualificationName).SafeFileNameString('_');
        }

        private byte[] ConvertDataSetToByteArray(DataTable dataTable) {
            // Only the written CSV data is stored, not the rest of the stream's internal buffer.
            return FileHandlerFactory.GetObject(Veldabex.Export.Helper.ExportFormat.CSV, dataTable, Encoding).DataStream.ToArray();
        }

        public IFileHandler Run(AppUser user) {
            // Set first, because writeDataTableToDB and logExporterEnd read it.
            _executionType = ExecutionType.CSV;

            IFileHandler handler = null;
            // The running flag lives in the database through BOExchanger, so a second Run or
            // JobRun of the same exchanger qualification gets DuplicateException.
            if (!IsRunning) {
                BOExchanger.ChangeExchangerState(_exchangerQualificationId, true);
                try {
                    _userId = user;

                    logExporterStart(user);

                    // A failed precondition is only logged; the manual run still loads data and
                    // produces its file.
                    if (!this.checkExporterPreconditions(_executionType))
                        this.writeLog(ExchangerLogLevels.INFO,
                            string.Format("checking precondition for user initiated export failed (obsolete): {0}",
                            this._preConditionError));

                    loadData();
                    handler = ManualRunImpl(user);

                    logExporterEnd(ExecutionType.CSV);
                } finally {
                    // Also reset when loading or the subclass throws, so the exchanger doesn't
                    // stay flagged as running.
                    BOExchanger.ChangeExchangerState(_exchangerQualificationId, false);
                }
            } else
                throw new DuplicateException();

            return handler;
        }


        public void JobRun(AppUser user) {
            _executionType = ExecutionType.WebService;

            if (!IsRunning) {
                BOExchanger.ChangeExchangerState(_exchangerQualificationId, true);
                try {
                    logExporterStart(user);

                    // Unlike Run, a failed precondition here skips loading and the subclass work.
                    // The end is still logged, so the failure is recorded.
                    if (!this.checkExporterPreconditions(_executionType))
                        this.writeLog(ExchangerLogLevels.FATAL,
                            string.Format("problems starting the logic due of failed precodintions: {0}",
                            this._preConditionError));
                    else {
                        loadData();
                        JobRunImpl(user);
                    }

                    logExporterEnd(ExecutionType.WebService);
                } finally {
                    // As in Run, an exception doesn't leave the exchanger flagged as running.
                    BOExchanger.ChangeExchangerState(_exchangerQualificationId, false);
                }
            } else
                throw new DuplicateException();
        }

        private bool checkDataExists() {
            var returnValue = true;
            if (!_simulationExporter && _data != null && _data.Rows.Count == 0) {
                this.writeLog(ExchangerLogLevels.INFO, "no records could be detected or found for the exchanger logic");
                returnValue = false;
            }
            return returnValue;
        }

        private void loadData() {
            internalLoadData();
        }

        /// <summary>
        /// function for the handling of the submitted Feedback File
        /// </summary>
        public bool UploadFeedbackFile(StreamReader file, out string message, AppUser user) {
            // No running flag is set here. Switching simulation off and setting the action to
            // import makes logExporterEnd record a real import. The posted file is kept so
            // writeDataTableToDB can store it when no data table was built.
            _executionType = ExecutionType.CSV;
            _action = EnumAction.ExchangerImport;
            _userId = user;
            _originalPostFile = file;
            _simulationExporter = false;

            logExporterStart(_userId);
            bool returnValue = UploadFeedbackFileImpl(file, out message);
            logExporterEnd(ExecutionType.CSV);

            return returnValue;
        }

        private bool IsRunning {
            get {
                return BOExchanger.GetExchangerState(_exchangerQualificationId);
            }
        }

        public Boolean SimulateExporter { get { return this._simulationExporter; } set { this._simulationExporter = value; } }
        public Guid Id { get { return this._exchangerQualificationId; } }
        public AppUser ExecutedUser { get { return this._userId; } }
        public Guid QualificationId { get { return _qualificationId; } }
        /// <summary>
        /// Windows code page 1252, which ConvertDataSetToByteArray uses for the stored CSV files.
        /// </summary>
        public Encoding Encoding { get { return Encoding.GetEncoding(1252); } }
        public Exchanger Exchanger { get { return this._exchanger; } }
        public Mandator Mandator { get { return this._mandator; } }

        #region IDisposable Members
        public void Dispose() {
            // The rows are cleared before the reference is dropped.
            if (_data != null)
                _data.Clear();
            _data = null;
            _userId = null;
            _mandator = null;
        }
        #endregion

        #region IExchanger Members
        public void ChangeExchangerState(bool executeState) {
            if (_exchangerQualificationId != Guid.Empty)
                BOExchanger.ChangeExchangerState(_exchangerQualificationId, false);
        }
        #endregion

    }
}
