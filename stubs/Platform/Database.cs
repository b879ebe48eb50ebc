// Stand-in of the learning platform's database: one in-memory DataSet with the tables that the
// platform stand-in reads and writes, loaded from and saved back to a plain XML data file.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Veldabex.Core
{
    /// <summary>
    /// Actions written to the platform's action log.
    /// </summary>
    public enum EnumAction
    {
        Unknown,
        ExchangerImport,
        ExchangerExportSimulation
    }

    /// <summary>
    /// Holds the platform data of this process.
    /// </summary>
    public static class Database
    {
        private static DataSet _data = CreateSchema();

        /// <summary>
        /// Full path of the loaded data file, or null for data built in memory.
        /// </summary>
        public static string FileName { get; private set; }

        public static DataSet Data
        {
            get { return _data; }
        }

        /// <summary>
        /// Replaces the data with the content of a data file; columns the file lacks stay empty.
        /// </summary>
        public static void Load(string fileName)
        {
            FileName = Path.GetFullPath(fileName);
            _data = CreateSchema();
            _data.ReadXml(FileName, XmlReadMode.IgnoreSchema);
        }

        /// <summary>
        /// Starts with empty tables that are not bound to a file.
        /// </summary>
        public static void Reset()
        {
            FileName = null;
            _data = CreateSchema();
        }

        public static void Save()
        {
            if (FileName != null)
                _data.WriteXml(FileName);
        }

        /// <summary>
        /// Resolves a path given in the data relative to the data file's folder.
        /// </summary>
        public static string ResolvePath(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || FileName == null)
                return path;
            return Path.Combine(Path.GetDirectoryName(FileName), path);
        }

        public static DataTable Table(string name)
        {
            return _data.Tables[name];
        }

        public static IEnumerable<DataRow> Rows(string name)
        {
            return _data.Tables[name].AsEnumerable();
        }

        public static DataRow AddRow(string table, params object[] values)
        {
            return _data.Tables[table].Rows.Add(values);
        }

        private static DataSet CreateSchema()
        {
            DataSet data = new DataSet("Platform");
            Define(data, "Mandator", "Id", typeof(Guid), "Name", typeof(string), "PartnerId", typeof(string),
                "CertificateFile", typeof(string), "CertificatePwd", typeof(string), "IssueEndPoint", typeof(string),
                "CreateUserEndPoint", typeof(string), "EditUserEndPoint", typeof(string), "CreateScoreEndPoint", typeof(string),
                "CancelScoreEndPoint", typeof(string), "RetrieveScoresEndPoint", typeof(string),
                "DefaultContactType", typeof(string), "SystemUserId", typeof(int));
            Define(data, "Setting", "Key", typeof(string), "Value", typeof(string));
            Define(data, "Resource", "Key", typeof(string), "Value", typeof(string));
            Define(data, "LearningType", "Key", typeof(string), "ExportKey", typeof(string), "ExportKeyV3", typeof(string),
                "ReferenceId", typeof(int));
            Define(data, "LearningContent", "Key", typeof(string), "ExportKey", typeof(string));
            Define(data, "AgentStatus", "Key", typeof(string), "Text", typeof(string));
            Define(data, "Exchanger", "Codekey", typeof(string), "Logic", typeof(string), "ExportFileName", typeof(string),
                "LoggingFileName", typeof(string), "NeedsFeedback", typeof(bool), "DropFolder", typeof(string),
                "MaxRecords", typeof(int), "IgnoreEducationTimeOlderThan", typeof(int));
            Define(data, "Qualification", "Id", typeof(Guid), "Name", typeof(string));
            Define(data, "QualificationMember", "QualificationId", typeof(Guid), "UserId", typeof(int));
            Define(data, "ExchangerQualification", "Id", typeof(Guid), "QualificationId", typeof(Guid), "Codekey", typeof(string),
                "Running", typeof(bool));
            Define(data, "User", "UserId", typeof(int), "MandatorId", typeof(Guid), "Gender", typeof(int),
                "Firstname", typeof(string), "Lastname", typeof(string), "Birthday", typeof(DateTime), "Title", typeof(string),
                "RegisterNumber", typeof(string), "Changed", typeof(DateTime), "ContactType", typeof(string),
                "Country", typeof(string), "ZipCode", typeof(string), "Town", typeof(string), "Street", typeof(string),
                "Number", typeof(string), "Phone", typeof(string), "Mobile", typeof(string), "EMail", typeof(string),
                "DataTransmission", typeof(bool), "DataProtection", typeof(bool), "MailNotification", typeof(bool),
                "TPService", typeof(bool), "AgentStatus", typeof(string));
            Define(data, "Score", "Id", typeof(Guid), "UserId", typeof(int), "QualificationId", typeof(Guid),
                "ExternalItemId", typeof(Guid), "UserStatusId", typeof(Guid), "Title", typeof(string),
                "StartDate", typeof(DateTime), "EndDate", typeof(DateTime), "EducationTime", typeof(int),
                "LearningType", typeof(string), "LearningContent", typeof(string), "StornoOf", typeof(Guid),
                "AcknowledgementInfo", typeof(string), "QualificationStart", typeof(DateTime), "Comment", typeof(string));
            Define(data, "ScoreExport", "ExchangerId", typeof(Guid), "ScoreId", typeof(Guid), "UserId", typeof(int),
                "Exported", typeof(DateTime));
            Define(data, "ExternalItem", "Id", typeof(Guid), "MandatorId", typeof(Guid), "QualificationId", typeof(Guid),
                "Title", typeof(string), "LearningType", typeof(int), "LearningContent", typeof(string),
                "EducationTime", typeof(int), "StartDate", typeof(DateTime), "EndDate", typeof(DateTime),
                "Organizer", typeof(string));
            Define(data, "ActionLog", "Id", typeof(Guid), "Action", typeof(string), "Text", typeof(string),
                "Duration", typeof(int), "ReferenceId", typeof(Guid), "UserId", typeof(int), "Date", typeof(DateTime));
            Define(data, "ExchangerLog", "ExchangerId", typeof(Guid), "ActionLogId", typeof(Guid), "DataFileId", typeof(Guid),
                "LogFileId", typeof(Guid), "ErrorFileId", typeof(Guid), "HasErrors", typeof(bool));
            Define(data, "File", "Id", typeof(Guid), "MandatorId", typeof(Guid), "FileName", typeof(string),
                "MimeType", typeof(string), "Content", typeof(byte[]), "UserId", typeof(int), "Created", typeof(DateTime));
            return data;
        }

        private static void Define(DataSet data, string name, params object[] columns)
        {
            DataTable table = data.Tables.Add(name);
            for (int i = 0; i < columns.Length; i += 2)
                table.Columns.Add((string)columns[i], (Type)columns[i + 1]);
        }
    }
}

namespace Veldabex.Core.Enums
{
    public enum ItemType
    {
        UnknownScoreableItem
    }
}
