// Stand-in of the learning platform's mandator and user objects, read from the platform data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Core;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// A client organisation of the platform with its GDV settings and mappings.
    /// </summary>
    public class Mandator
    {
        private readonly DataRow _row;

        public Mandator(Guid id)
        {
            _row = Database.Rows("Mandator").First(r => r.Field<Guid>("Id") == id);
        }

        public Guid Id
        {
            get { return _row.Field<Guid>("Id"); }
        }

        public string Name
        {
            get { return _row.Field<string>("Name"); }
        }

        public GdvServiceSettings ServiceSettings
        {
            get { return new GdvServiceSettings(_row); }
        }

        public ExchangeManager ExchangeManager
        {
            get { return new ExchangeManager(); }
        }

        public BOUser.ContactType DefaultContactType
        {
            get
            {
                BOUser.ContactType type;
                return Enum.TryParse(_row.Field<string>("DefaultContactType"), out type) ? type : BOUser.ContactType.Private;
            }
        }

        public AppUser SystemUser
        {
            get { return new AppUser(_row.Field<int>("SystemUserId")); }
        }

        /// <summary>
        /// The text of a resource key; the key itself when the mandator has no text for it.
        /// </summary>
        public string ResourceString(string key)
        {
            DataRow text = Database.Rows("Resource").FirstOrDefault(r => r.Field<string>("Key") == key);
            return text == null ? key : text.Field<string>("Value");
        }

        public Hashtable GetAllSettings()
        {
            Hashtable settings = new Hashtable();
            foreach (DataRow row in Database.Rows("Setting"))
                settings[row.Field<string>("Key")] = row.Field<string>("Value");
            return settings;
        }

        public Dictionary<string, LearningType> LearningTypeMapping
        {
            get
            {
                return Database.Rows("LearningType").ToDictionary(r => r.Field<string>("Key"), r => new LearningType
                {
                    ExportKey = r.Field<string>("ExportKey") ?? string.Empty,
                    ExportKeyV3 = r.Field<string>("ExportKeyV3") ?? string.Empty,
                    ReferenceId = r.Field<int>("ReferenceId")
                });
            }
        }

        /// <summary>
        /// Learning content key to the value the register expects.
        /// </summary>
        public Dictionary<string, string> LearningContentMapping
        {
            get { return Database.Rows("LearningContent").ToDictionary(r => r.Field<string>("Key"), r => r.Field<string>("ExportKey")); }
        }

        /// <summary>
        /// The register's value back to the learning content key.
        /// </summary>
        public Dictionary<string, string> ReverseLearningContentMapping
        {
            get { return Database.Rows("LearningContent").ToDictionary(r => r.Field<string>("ExportKey"), r => r.Field<string>("Key")); }
        }

        public Dictionary<string, string> AgentStatusList
        {
            get { return Database.Rows("AgentStatus").ToDictionary(r => r.Field<string>("Key"), r => r.Field<string>("Text")); }
        }

        public class LearningType
        {
            public string ExportKey { get; set; }
            public string ExportKeyV3 { get; set; }
            public int ReferenceId { get; set; }
        }

        /// <summary>
        /// Partner id, certificate and service addresses of the mandator at the GDV register.
        /// </summary>
        public class GdvServiceSettings
        {
            public GdvServiceSettings(DataRow row)
            {
                PartnerId = row.Field<string>("PartnerId");
                CertificateFile = Database.ResolvePath(row.Field<string>("CertificateFile"));
                CertificatePwd = row.Field<string>("CertificatePwd");
                Endpoints = new GdvEndpoints
                {
                    IssueEndPoint = row.Field<string>("IssueEndPoint"),
                    CreateUser = row.Field<string>("CreateUserEndPoint"),
                    EditUser = row.Field<string>("EditUserEndPoint"),
                    CreateScore = row.Field<string>("CreateScoreEndPoint"),
                    CancelScore = row.Field<string>("CancelScoreEndPoint"),
                    RetrieveScores = row.Field<string>("RetrieveScoresEndPoint")
                };
            }

            public string PartnerId { get; private set; }
            public string CertificateFile { get; private set; }
            public string CertificatePwd { get; private set; }
            public GdvEndpoints Endpoints { get; private set; }
        }

        public class GdvEndpoints
        {
            public string IssueEndPoint { get; set; }
            public string CreateUser { get; set; }
            public string EditUser { get; set; }
            public string CreateScore { get; set; }
            public string CancelScore { get; set; }
            public string RetrieveScores { get; set; }
        }
    }

    /// <summary>
    /// A platform user acting in a mandator.
    /// </summary>
    public class AppUser
    {
        private readonly DataRow _row;

        public AppUser(int userId)
        {
            _row = Database.Rows("User").First(r => r.Field<int>("UserId") == userId);
        }

        public int UserId
        {
            get { return _row.Field<int>("UserId"); }
        }

        public string FullName
        {
            get { return string.Format("{0} {1}", _row.Field<string>("Firstname"), _row.Field<string>("Lastname")); }
        }

        public Guid MandantId
        {
            get { return _row.Field<Guid>("MandatorId"); }
        }

        public Mandator Mandator
        {
            get { return new Mandator(MandantId); }
        }

        /// <summary>
        /// Adds an entry to the action log and returns its id.
        /// </summary>
        public Guid LogAction(EnumAction action, string text, int duration, Guid referenceId)
        {
            Guid id = Guid.NewGuid();
            Database.AddRow("ActionLog", id, action.ToString(), text, duration, referenceId, UserId, DateTime.Now);
            return id;
        }
    }
}
