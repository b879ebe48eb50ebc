// Stand-in of the learning platform's exchanger configuration, run state, exchanger log and file
// store, read from and written to the platform data.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Core;

namespace Veldabex.BizObjects.Model.Exchangers
{
    /// <summary>
    /// One configured exchanger of the mandator.
    /// </summary>
    public class Exchanger
    {
        public Exchanger(DataRow row)
        {
            Codekey = row.Field<string>("Codekey");
            ExportFileName = row.Field<string>("ExportFileName");
            LoggingFileName = row.Field<string>("LoggingFileName");
            NeedsFeedback = row.Field<bool?>("NeedsFeedback") ?? false;
            DropFolder = Database.ResolvePath(row.Field<string>("DropFolder"));
            MaxRecords = row.Field<int?>("MaxRecords") ?? 0;
            Attributes = new Dictionary<string, object>();
            if (row["IgnoreEducationTimeOlderThan"] != DBNull.Value)
                Attributes["ignoreEducationTimeOlderThan"] = row.Field<int>("IgnoreEducationTimeOlderThan");
        }

        public string Codekey { get; private set; }
        public string ExportFileName { get; private set; }
        public string LoggingFileName { get; private set; }
        public bool NeedsFeedback { get; private set; }
        public string DropFolder { get; private set; }

        public bool HasDropFolder
        {
            get { return !string.IsNullOrEmpty(DropFolder); }
        }

        /// <summary>
        /// Upper bound of the records one run selects; 0 for no bound.
        /// </summary>
        public int MaxRecords { get; private set; }
        public Dictionary<string, object> Attributes { get; private set; }

        /// <summary>
        /// Time of the last logged run of the exchanger with the given code key in the
        /// qualification, or null when it never ran there.
        /// </summary>
        public DateTime? LastExecution(Guid qualificationId, string codeKey)
        {
            string qualificationName = null;
            Guid exchangerId = BOExchanger.GetExchangerId(qualificationId, codeKey, ref qualificationName);
            return Database.Rows("ActionLog").Where(r => r.Field<Guid>("ReferenceId") == exchangerId)
                .Select(r => (DateTime?)r.Field<DateTime>("Date")).Max();
        }
    }

    /// <summary>
    /// An exchanger together with the logic that carries it out.
    /// </summary>
    public class ExchangerType : Exchanger
    {
        public enum ExchangeLogic
        {
            GDVUsersInitial,
            GDVUsersNew,
            GDVUsersChanged,
            GDVCreditPoints,
            GDVCreditPointCancelation,
            GDVCreditPointsImport,
            GDVJOBUSERSNEW,
            GDVUSERSNEW
        }

        public ExchangerType(DataRow row) : base(row)
        {
            Logic = (ExchangeLogic)Enum.Parse(typeof(ExchangeLogic), row.Field<string>("Logic"));
        }

        public ExchangeLogic Logic { get; private set; }
    }

    /// <summary>
    /// The exchangers configured for the mandator, by code key.
    /// </summary>
    public class ExchangeManager
    {
        public Dictionary<string, ExchangerType> AvailableExchangers
        {
            get { return Database.Rows("Exchanger").ToDictionary(r => r.Field<string>("Codekey"), r => new ExchangerType(r)); }
        }
    }
}

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Exchangers assigned to qualifications: their id, running flag and log.
    /// </summary>
    public static class BOExchanger
    {
        /// <summary>
        /// Id of the exchanger assigned to the qualification under the code key; Guid.Empty unless
        /// exactly one assignment exists.
        /// </summary>
        public static Guid GetExchangerId(Guid qualificationId, string codeKey, ref string qualificationName)
        {
            List<DataRow> rows = Database.Rows("ExchangerQualification")
                .Where(r => r.Field<Guid>("QualificationId") == qualificationId && r.Field<string>("Codekey") == codeKey).ToList();
            if (rows.Count != 1)
                return Guid.Empty;
            qualificationName = Database.Rows("Qualification").Where(r => r.Field<Guid>("Id") == qualificationId)
                .Select(r => r.Field<string>("Name")).FirstOrDefault();
            return rows[0].Field<Guid>("Id");
        }

        public static bool GetExchangerState(Guid exchangerId)
        {
            return Assignment(exchangerId).Field<bool?>("Running") ?? false;
        }

        public static void ChangeExchangerState(Guid exchangerId, bool running)
        {
            Assignment(exchangerId)["Running"] = running;
        }

        public static bool CreateExchangerLogEntry(Guid exchangerId, Guid actionLogId, Guid? dataFileId, Guid? logFileId, Guid? errorFileId, bool hasErrors)
        {
            Database.AddRow("ExchangerLog", exchangerId, actionLogId, dataFileId, logFileId, errorFileId, hasErrors);
            return true;
        }

        private static DataRow Assignment(Guid exchangerId)
        {
            return Database.Rows("ExchangerQualification").First(r => r.Field<Guid>("Id") == exchangerId);
        }
    }

    /// <summary>
    /// The platform's file store.
    /// </summary>
    public static class BOFiles
    {
        public enum FileClasses
        {
            IMPORTEXPORT
        }

        /// <summary>
        /// Stores the content and returns the new file's id.
        /// </summary>
        public static Guid UploadNewFile(Guid mandatorId, string fileName, string title, string description, string mimeType,
            FileClasses fileClass, byte[] content, Guid? folderId, int userId)
        {
            Guid id = Guid.NewGuid();
            Database.AddRow("File", id, mandatorId, fileName, mimeType, content, userId, DateTime.Now);
            return id;
        }
    }
}
