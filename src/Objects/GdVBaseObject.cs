/*
 * Turns DataRow records into read-only business objects. GdvBaseObject keeps the row and reads
 * columns safely, so a missing column or a DBNull comes back as null or as a fallback. Each
 * subclass constructor runs loadData, which copies columns into fields and fails by throwing.
 * GdVUserCreditPoint describes one credit point booking. Its contact person values become readable
 * only after LoadContactData has read the mandator settings. GdVUser describes a user.
 * loadExtendedData must run before any member that reads the contact or attribute objects, and
 * that includes checkMandatoryFields for new users.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Veldabex.BizObjects;
using static Veldabex.BizObjects.BOUser;
using static Veldabex.BizObjects.BOUser.GDV;
using PrilaVia.Parameter;

namespace PrilaVia.Objects
{
    #region abstract Baseclass for simple DataRecords
    /// <summary>
    /// Subclass constructors run after this base constructor has stored the row, so loadData always
    /// sees _internalData already set.
    /// </summary>
    public abstract class GdvBaseObject
    {
        /// <summary>
        /// Holds the row by reference. Later edits to the row show up in getProperty, but not in
        /// fields that loadData has already copied.
        /// </summary>
        protected System.Data.DataRow _internalData = null;
        
        /// <summary>
        /// Copies row columns into the subclass fields. It returns false only when there is no row,
        /// and bad column values make it throw instead.
        /// </summary>
        protected abstract bool loadData();
        public GdvBaseObject(System.Data.DataRow row)
        {
            _internalData = row;
        }
        /// <summary>
        /// Returns null for a missing row, a missing column or a DBNull. A caller that casts the
        /// result to a value type, such as (int), gets an exception on null.
        /// </summary>
        public object getProperty(string colName)
        {
            object res = null;
            if (_internalData != null)
            {
                // Checking Contains first avoids the ArgumentException that the DataRow indexer
                // throws for an unknown column name.
                if (_internalData.Table.Columns.Contains(colName) && _internalData[colName] != System.DBNull.Value)
                {
                    res = _internalData[colName];
                }
            }
            return res;
        }
        /// <summary>
        /// Gives a string form or the fallback. For example, a missing "learningType" column with
        /// fallback "" yields "".
        /// </summary>
        public string getProperty(string colName, string fallBack)
        {
            object res = getProperty(colName);
            if (res != null && res != System.DBNull.Value)
            {
                return res.ToString();
            }
            else
            {
                return fallBack;
            }
        }
    }
    #endregion
    #region User point from webservice request
    /// <summary>
    /// One credit point booking row, as read by loadData. The row must have a user_id column.
    /// </summary>
    public class GdVUserCreditPoint : GdvBaseObject
    {
        public GdVUserCreditPoint(System.Data.DataRow item) : base(item)
        {
            // The row is dereferenced here, so a null row throws before loadData runs. After this
            // point loadData can only succeed or throw.
            if (!item.Table.Columns.Contains("user_id"))
                throw new Exception(string.Format("Invalid DataRow for GdvUserCreditPoint due of not existing 'user_id' column"));
            // Because _internalData is non-null here, the realistic failures come from casts
            // inside loadData and propagate unchanged, not through this message.
            if (!loadData())
                throw new Exception(string.Format("Error loading CreditPoint information for the given user {0}", item["user_id"].ToString()));
        }

        private DateTime _startDate;
        private DateTime _endDate;
        private int _educationTime;
        private Guid _internalId;
        private DateTime? _accountCreation;
        /// <summary>
        /// Guards the ContactPerson getters and becomes true only after a fully successful
        /// LoadContactData.
        /// </summary>
        private bool _contactDataLoaded = false;

        private string _title = string.Empty;
        public string Title
        {
            get
            {
                // Cuts an overlong title to its first TITLELENGTH characters and stores the cut
                // value, so later reads return the same shortened text.
                if (_title.Length > Limitations.TITLELENGTH)
                    _title = _title.Substring(0, Limitations.TITLELENGTH);
                return _title;
            }
        }
        public int EducationTime
        {
            get
            {
                return _educationTime;
            }
        }
        public DateTime EndDate
        {
            get
            {
                return _endDate;
            }
        }
        public DateTime StartDate
        {
            get
            {
                return _startDate;
            }
        }
        private string _firstname = string.Empty;
        private string _lastname = string.Empty;
        /// <summary>
        /// Stays -1 until loadData reads user_id.
        /// </summary>
        private int _userId = -1;
        public int UserId
        {
            get
            {
                return _userId;
            }
        }
        private string _learningType = string.Empty;
        
        private string _learningContent = string.Empty;
        private string _agentId = string.Empty;
        public string AgentId
        {
            get
            {
                return _agentId;
            }
        }
        public string Firstname
        {
            get
            {
                return _firstname;
            }
        }
        public string Lastname
        {
            get
            {
                return _lastname;
            }
        }
        private string _externalId = string.Empty;
        public string ExternalId
        {
            get
            {
                return _externalId;
            }
            set
            {
                _externalId = value;
            }
        }
        public DateTime? AccountCreationDate
        {
            get
            {
                return _accountCreation;
            }
            set
            {
                _accountCreation = value;
            }
        }
        public Guid Id
        {
            get
            {
                return _internalId;
            }
        }
        /// <summary>
        /// Stays Guid.Empty until loadData reads export_score_id.
        /// </summary>
        private Guid _exportId = Guid.Empty;
        public Guid ExportId
        {
            get
            {
                return _exportId;
            }
        }
        #region UserPoints CP Export specific Contact Person Properties

        private string _contactTitle = string.Empty;
        public string ContactPersonTitle
        {
            get
            {
                // Each contact getter throws until LoadContactData has returned true at least
                // once.
                if (!_contactDataLoaded)
                    throw new Exception("ContactPerson data can't be retrieved if not loaded via setter function LoadContactData!");
                return _contactTitle;
            }
        }
        private string _contactFirstname = string.Empty;
        public string ContactPersonFirstname
        {
            get
            {
                if (!_contactDataLoaded)
                    throw new Exception("ContactPerson data can't be retrieved if not loaded via setter function LoadContactData!");
                return _contactFirstname;
            }
        }
        private string _contactLastname = string.Empty;
        public string ContactPersonLastname
        {
            get
            {
                if (!_contactDataLoaded)
                    throw new Exception("ContactPerson data can't be retrieved if not loaded via setter function LoadContactData!");
                return _contactLastname;
            }
        }
        private string _contactPhone = string.Empty;
        public string ContactPersonPhone
        {
            get
            {
                if (!_contactDataLoaded)
                    throw new Exception("ContactPerson data can't be retrieved if not loaded via setter function LoadContactData!");
                return _contactPhone;
            }
        }
        private string _contactEmail = string.Empty;
        public string ContactPersonEMail
        {
            get
            {
                if (!_contactDataLoaded)
                    throw new Exception("ContactPerson data can't be retrieved if not loaded via setter function LoadContactData!");
                return _contactEmail;
            }
        }
        /// <summary>
        /// Copies up to five contact person values from the mandator settings. A missing key keeps
        /// the current value, which starts as an empty string. An exception, for example from a
        /// null setting value, returns false, yet values assigned before the failure stay changed.
        /// </summary>
        public bool LoadContactData(Mandator mandator)
        {
            bool res = false;
            try
            {
                System.Collections.Hashtable settings = mandator.GetAllSettings();
                if (settings.ContainsKey("CreditPoints.Export.Contactperson.Titel"))
                {
                    _contactTitle = settings["CreditPoints.Export.Contactperson.Titel"].ToString();
                }
                if (settings.ContainsKey("CreditPoints.Export.Contactperson.Firstname"))
                {
                    _contactFirstname = settings["CreditPoints.Export.Contactperson.Firstname"].ToString();
                }
                if (settings.ContainsKey("CreditPoints.Export.Contactperson.Lastname"))
                {
                    _contactLastname = settings["CreditPoints.Export.Contactperson.Lastname"].ToString();
                }
                if (settings.ContainsKey("CreditPoints.Export.Contactperson.Phone"))
                {
                    _contactPhone = settings["CreditPoints.Export.Contactperson.Phone"].ToString();
                }
                if (settings.ContainsKey("CreditPoints.Export.Contactperson.Email"))
                {
                    _contactEmail = settings["CreditPoints.Export.Contactperson.Email"].ToString();
                }
                // Set last so that a failure part way through leaves the getters locked, unless an
                // earlier call already unlocked them.
                _contactDataLoaded = true;
                res = true;
            }
            catch (Exception)
            {
                res = false;
            }
            return res;
        }
        /// <summary>
        /// Maps the raw type through LearningTypeMapping to its ExportKey. An empty type or an
        /// unknown key yields an empty string.
        /// </summary>
        public string LearningType(Mandator mandator)
        {
            if (!string.IsNullOrEmpty(_learningType) && mandator.LearningTypeMapping.ContainsKey(_learningType))
                return mandator.LearningTypeMapping[_learningType].ExportKey;
            else
                return string.Empty;
        }
        public string PlainLearningType
        {
            get { return _learningType; }
        }
        /// <summary>
        /// A null mapping or an unmapped content key yields an empty string rather than an
        /// exception.
        /// </summary>
        public string LearningContent(Mandator mandator)
        {
            if (mandator.LearningContentMapping != null && mandator.LearningContentMapping.ContainsKey(_learningContent))
                return mandator.LearningContentMapping[_learningContent];
            else
                return string.Empty;
        }
        public string PlainLearningContent
        {
            get { return _learningContent; }
        }
        #endregion
        /// <summary>
        /// The casts and ToString calls below need non-null values for user_id, scorebooking_id,
        /// export_score_id, startDate, endDate, educationTime, firstname, lastname and title. A
        /// NULL in any of these throws. registernumber is optional. The last three columns fall
        /// back to "".
        /// </summary>
        protected override bool loadData()
        {
            bool res = false;
            if (_internalData != null)
            {
                // An unboxing cast needs the exact stored type, so a column typed long or decimal
                // throws InvalidCastException even when its value is small.
                _userId = (int)getProperty("user_id");
                if (getProperty("registernumber") != null)
                    _agentId = getProperty("registernumber").ToString();
                _internalId = (System.Guid)getProperty("scorebooking_id");
                _exportId = (System.Guid)getProperty("export_score_id");
                _firstname = getProperty("firstname").ToString();
                _lastname = getProperty("lastname").ToString();
                _title = getProperty("title").ToString();
                _startDate = (DateTime)getProperty("startDate");
                _endDate = (DateTime)getProperty("endDate");
                _educationTime = (int)getProperty("educationTime");
                _learningContent = getProperty("learningContent", "");
                _learningType = getProperty("learningType", "");
                // Seeds ExternalId from acknowledgementInfo. The setter can replace it later.
                _externalId = getProperty("acknowledgementInfo", "");
                res = true;
            }
            return res;
        }
    }
    #endregion
    #region User object for request
    /// <summary>
    /// A user row keyed by intUserCn. Construct it, then call loadExtendedData before reading
    /// ContactData, the authentication values, the flags or the agent status.
    /// </summary>
    public class GdVUser : GdvBaseObject
    {
        private string _agentId = string.Empty;
        /// <summary>
        /// Unlike the credit point Title, this value is returned untruncated.
        /// </summary>
        public string Title { get { return _title; } }


        public ContactData ContactData
        {
            get { return _address; }
        }
        public int UserId
        {
            get
            {
                return _userId;
            }
        }
        public string AgentId
        {
            get
            {
                return _agentId;
            }
            set
            {
                _agentId = value;
            }
        }
        private DateTime? _created = null;
        public DateTime? Created
        {
            get
            {
                return _created;
            }
            set
            {
                _created = value;
            }
        }
        private string _salutation = string.Empty;
        private string _firstname = string.Empty;
        private string _lastname = string.Empty;
        private string _title = string.Empty;
        private int _userId = -1;
        public string Salutation
        {
            get
            {
                return _salutation;
            }
        }
        public string Firstname
        {
            get
            {
                return _firstname;
            }
        }
        public string Lastname
        {
            get
            {
                return _lastname;
            }
        }
        private DateTime? _birthday;
        public DateTime? Birthday
        {
            get
            {
                return _birthday;
            }
        }

        /// <summary>
        /// Reads the loaded contact object. Before loadExtendedData it is null, and this getter
        /// throws.
        /// </summary>
        public string AuthentificationMail
        {
            get
            {
                return _address.EMail;
            }
        }
        /// <summary>
        /// Prefers the mobile number, then the phone number. For example, Mobile "" and Phone
        /// "0123" gives "0123", and both empty gives "".
        /// </summary>
        public string AuthentificationPhone
        {
            get
            {
                if (!string.IsNullOrEmpty(_address.Mobile))
                    return _address.Mobile;
                else if (!string.IsNullOrEmpty(_address.Phone))
                    return _address.Phone;
                else
                    return string.Empty;
            }
        }
        /// <summary>
        /// These flags read the attributes object, which stays null until loadExtendedData
        /// succeeds.
        /// </summary>
        public bool TransmitionFlag
        {
            get
            {
                return _attributes.DataTransmission;
            }
        }
        public bool ProtectionFlag
        {
            get
            {
                return _attributes.DataProtection;
            }
        }
        public bool EMailNotification
        {
            get
            {
                return _attributes.MailNotification;
            }
        }
        public bool TPService
        {
            get
            {
                return _attributes.TPService;
            }
        }
        /// <summary>
        /// Translates the stored status key through the mandator's AgentStatusList. An empty key or
        /// a key absent from the list yields an empty string.
        /// </summary>
        public string AgentStatus(Mandator mandator)
        {
            // if mandator.AgentStatusList has key
            if (!string.IsNullOrEmpty(_attributes.AgentStatusCodeKey) && mandator.AgentStatusList.ContainsKey(_attributes.AgentStatusCodeKey))
                return mandator.AgentStatusList[_attributes.AgentStatusCodeKey];
            else
                return string.Empty;
        }
        public string PlainAgentStatus
        {
            get
            {
                return _attributes.AgentStatusCodeKey;
            }
        }
        /// <summary>
        /// userData is not dereferenced here, so a null row makes loadData return false. The
        /// exception then reports user -1.
        /// </summary>
        public GdVUser(System.Data.DataRow userData) : base(userData)
        {
            if (!loadData())
                throw new Exception(string.Format("Error loading User information for the given user {0}", UserId.ToString()));
        }

        protected override bool loadData()
        {
            bool res = false;
            if (_internalData != null)
            {
                _userId = (int)getProperty("intUserCn");
                if (getProperty("registernumber") != null)
                    _agentId = getProperty("registernumber").ToString();
                // Maps gender text to a salutation: "1" gives Frau, "2" gives Herr, "3" gives
                // Divers, and "0" or any other value gives an empty string. A missing or NULL
                // gender throws, because ToString is called on null.
                if (getProperty("gender").ToString() == "0")
                    _salutation = string.Empty;
                else
                    _salutation = getProperty("gender").ToString() == "1" ? "Frau" : getProperty("gender").ToString() == "2" ? "Herr" : getProperty("gender").ToString() == "3" ? "Divers" : string.Empty;
                _firstname = getProperty("Vorname").ToString();
                _lastname = getProperty("Nachname").ToString();

                // The value is turned into text and parsed back, so it round-trips through the
                // current culture's date format.
                if (getProperty("birthday") != DBNull.Value && getProperty("birthday") != null)
                    _birthday = DateTime.Parse(getProperty("birthday").ToString());

                // The title is optional. Without it _title keeps its empty default.
                if (getProperty("title") != null)
                    _title = getProperty("title").ToString();
                res = true;
            }
            return res;
        }
        private ContactData _address = null;
        private UserAttributes _attributes = null;
        /// <summary>
        /// Loads contact data, using the mandator's default contact type, and user attributes from
        /// the database, and only for a positive user id. With _userId at -1 nothing loads and the
        /// method returns false. A second call replaces both objects.
        /// </summary>
        public bool loadExtendedData(Mandator mandator)
        {
            if (_userId > 0)
            {
                _address = new Veldabex.BizObjects.BOUser.ContactData(mandator.Id, this._userId, mandator.DefaultContactType);
                _address.LoadDataFromDatabase();
                _attributes = new UserAttributes(mandator.Id, this._userId);
                _attributes.LoadDataFromDatabase();
            }
            return _attributes != null && _address != null;
        }
        /// <summary>
        /// For a new user, it collects every missing item, one line each: the authentication phone,
        /// a valid mail when notification is on, the agent status key, the birthday and the
        /// salutation. For an existing user, only the agent id is required. The new-user branch
        /// needs loadExtendedData first. On success mandatoryFields is empty.
        /// </summary>
        public bool checkMandatoryFields(bool newUser, out string mandatoryFields)
        {
            bool ret = true;
            StringBuilder message = new StringBuilder(100);
            if (newUser)
            {
                if (string.IsNullOrEmpty(AuthentificationPhone))
                {
                    ret = false;
                    message.AppendLine(string.Format("Authentification Phone for this User ({0}) is empty!", this.ToString()));
                }
                // The mail is checked only when mail notification is selected. It then must be
                // both non-empty and accepted by IsMailAddressValid.
                if ((EMailNotification && string.IsNullOrEmpty(AuthentificationMail)) || (EMailNotification && !Veldabex.BizObjects.Mail.RefactoredVeldabexMailMessage.IsMailAddressValid(AuthentificationMail, true)))
                {
                    ret = false;
                    message.AppendLine(string.Format("Mailnotification selected for this User ({0}) and Email is empty!", this.ToString()));
                }
                if (string.IsNullOrEmpty(_attributes.AgentStatusCodeKey))
                {
                    ret = false;
                    message.AppendLine(string.Format("Personenkreis not set correctly or empty for this User ({0})!", this.ToString()));
                }
                if (_birthday == null || !_birthday.HasValue)
                {
                    ret = false;
                    message.AppendLine(string.Format("Geburtsdatum not set correctly or empty for this User ({0})!", this.ToString()));
                }
                if (string.IsNullOrEmpty(_salutation))
                {
                    ret = false;
                    message.AppendLine(string.Format("Anrede not set correctly or empty for this User ({0})!", this.ToString()));
                }
            }
            else
            {
                // registernumber, read into _agentId, is the only requirement for an existing
                // user.
                if (string.IsNullOrEmpty(_agentId))
                {
                    message.AppendLine(string.Format("gutberatenId is empty or not set correctly for the User ({0})", this.ToString()));
                    ret = false;
                }
            }
            mandatoryFields = message.ToString();
            return ret;
        }
        /// <summary>
        /// Builds an identifying label. Id 42 with Doe and Jane gives "42 - Doe Jane", with only
        /// Jane gives "42 - Jane", and with neither gives "42".
        /// </summary>
        public override string ToString()
        {
            string pk = this.UserId.ToString();
            if (!string.IsNullOrEmpty(this.Lastname))
                pk += string.Format(" - {0}", this.Lastname);
            if (!string.IsNullOrEmpty(this.Firstname))
            {
                if (!string.IsNullOrEmpty(this.Lastname))
                    pk += string.Format(" {0}", this.Firstname);
                else
                    pk += string.Format(" - {0}", this.Firstname);
            }
            return pk;
        }
        /// <summary>
        /// Accepts exactly three dash-separated groups of 8, 6 and 2 digits, such as
        /// "12345678-123456-12". A sign, a space or a non-digit makes int.Parse throw, which yields
        /// false. A null input throws in Split and also yields false. Eight digits stay below
        /// int.MaxValue, so parsing cannot overflow.
        /// </summary>
        public static bool IsValidAgentId(string AgentId)
        {
            bool res = false;
            try
            {
                //check if the contain the "-"
                var parts = AgentId.Split('-');
                if (parts.Length == 3)
                {
                    // NumberStyles.None allows digits only, no sign or white space.
                    res = parts[0].Length == 8 && int.Parse(parts[0], NumberStyles.None) >= 0 &&
                          parts[1].Length == 6 && int.Parse(parts[1], NumberStyles.None) >= 0 &&
                          parts[2].Length == 2 && int.Parse(parts[2], NumberStyles.None) >= 0;
                }
            }
            catch(Exception)
            {
                res = false;
            }
            return res;
        }
    }

    #endregion
}
