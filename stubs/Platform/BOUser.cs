// Stand-in of the learning platform's user business object: advisers, their register numbers,
// contact data and attributes, read from and written to the platform data.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.Core;

namespace Veldabex.BizObjects
{
    public class BOUser
    {
        public enum ContactType
        {
            Private = 1,
            Company = 2
        }

        /// <summary>
        /// Stores the register number on the user: -2 for an empty number, -1 for an unknown user.
        /// </summary>
        public static int AssignExternalId(int userId, string externalId)
        {
            if (string.IsNullOrEmpty(externalId))
                return -2;
            DataRow user = Find(userId);
            if (user == null)
                return -1;
            user["RegisterNumber"] = externalId;
            return 0;
        }

        public static bool SelectByRegisterNumber(string registerNumber, Guid mandatorId, out int userId)
        {
            DataRow user = Database.Rows("User").FirstOrDefault(r => r.Field<Guid>("MandatorId") == mandatorId
                && !string.IsNullOrEmpty(registerNumber) && r.Field<string>("RegisterNumber") == registerNumber);
            userId = user == null ? 0 : user.Field<int>("UserId");
            return user != null;
        }

        internal static DataRow Find(int userId)
        {
            return Database.Rows("User").FirstOrDefault(r => r.Field<int>("UserId") == userId);
        }

        /// <summary>
        /// The user, when it belongs to the mandator.
        /// </summary>
        private static DataRow Find(int userId, Guid mandatorId)
        {
            DataRow user = Find(userId);
            return user != null && user.Field<Guid>("MandatorId") == mandatorId ? user : null;
        }

        public static class GDV
        {
            /// <summary>
            /// Members of the qualification: without a register number when no date is given,
            /// otherwise those with one that changed since the date.
            /// </summary>
            public static DataTable GetGdvUsers(Mandator mandator, Guid qualificationId, DateTime? changedSince, int maxRecords, bool onlyUsersWithScores)
            {
                DataTable users = new DataTable();
                users.Columns.Add("intUserCn", typeof(int));
                users.Columns.Add("registernumber", typeof(string));
                users.Columns.Add("gender", typeof(int));
                users.Columns.Add("Vorname", typeof(string));
                users.Columns.Add("Nachname", typeof(string));
                users.Columns.Add("birthday", typeof(DateTime));
                users.Columns.Add("title", typeof(string));
                foreach (DataRow user in Members(mandator, qualificationId, maxRecords, candidate =>
                {
                    bool registered = !string.IsNullOrEmpty(candidate.Field<string>("RegisterNumber"));
                    bool selected = changedSince.HasValue ? registered && candidate.Field<DateTime?>("Changed") >= changedSince : !registered;
                    return selected && (!onlyUsersWithScores || Database.Rows("Score").Any(s => s.Field<int>("UserId") == candidate.Field<int>("UserId")
                        && s.Field<Guid>("QualificationId") == qualificationId));
                }))
                {
                    users.Rows.Add(user["UserId"], user["RegisterNumber"], user["Gender"], user["Firstname"], user["Lastname"],
                        user["Birthday"], user["Title"]);
                }
                return users;
            }

            /// <summary>
            /// Members of the qualification that have a register number.
            /// </summary>
            public static DataTable GetUsersWithVVID(Mandator mandator, Guid qualificationId, int maxRecords)
            {
                DataTable users = new DataTable();
                users.Columns.Add("intUserCn", typeof(int));
                users.Columns.Add("registernumber", typeof(string));
                foreach (DataRow user in Members(mandator, qualificationId, maxRecords, candidate => !string.IsNullOrEmpty(candidate.Field<string>("RegisterNumber"))))
                    users.Rows.Add(user["UserId"], user["RegisterNumber"]);
                return users;
            }

            private static IEnumerable<DataRow> Members(Mandator mandator, Guid qualificationId, int maxRecords, Func<DataRow, bool> filter)
            {
                IEnumerable<DataRow> members = Database.Rows("User").Where(candidate => candidate.Field<Guid>("MandatorId") == mandator.Id
                    && BOQualifications.UserIsMemberOfQualification(qualificationId, candidate.Field<int>("UserId")) && filter(candidate));
                return maxRecords > 0 ? members.Take(maxRecords).ToList() : members.ToList();
            }
        }

        /// <summary>
        /// Address and phone data of a user.
        /// </summary>
        public class ContactData
        {
            private readonly Guid _mandatorId;
            private readonly int _userId;

            public ContactData(Guid mandatorId, int userId, ContactType defaultType)
            {
                _mandatorId = mandatorId;
                _userId = userId;
                Type = defaultType;
            }

            public ContactType Type { get; private set; }
            public string CountryValue { get; private set; }
            public string ZipCode { get; private set; }
            public string Town { get; private set; }
            public string Street { get; private set; }
            public string Number { get; private set; }
            public string Phone { get; private set; }
            public string Mobile { get; private set; }
            public string EMail { get; private set; }

            /// <summary>
            /// Reads the user's contact data; the contact type stays the default unless the user
            /// has one of its own.
            /// </summary>
            public bool LoadDataFromDatabase()
            {
                DataRow user = Find(_userId, _mandatorId);
                if (user == null)
                    return false;
                ContactType type;
                if (Enum.TryParse(user.Field<string>("ContactType"), out type))
                    Type = type;
                CountryValue = user.Field<string>("Country");
                ZipCode = user.Field<string>("ZipCode");
                Town = user.Field<string>("Town");
                Street = user.Field<string>("Street");
                Number = user.Field<string>("Number");
                Phone = user.Field<string>("Phone");
                Mobile = user.Field<string>("Mobile");
                EMail = user.Field<string>("EMail");
                return true;
            }
        }

        /// <summary>
        /// The GDV flags and the status of a user.
        /// </summary>
        public class UserAttributes
        {
            private readonly Guid _mandatorId;
            private readonly int _userId;

            public UserAttributes(Guid mandatorId, int userId)
            {
                _mandatorId = mandatorId;
                _userId = userId;
            }

            public bool DataTransmission { get; private set; }
            public bool DataProtection { get; private set; }
            public bool MailNotification { get; private set; }
            public bool TPService { get; private set; }
            public string AgentStatusCodeKey { get; private set; }

            public bool LoadDataFromDatabase()
            {
                DataRow user = Find(_userId, _mandatorId);
                if (user == null)
                    return false;
                DataTransmission = user.Field<bool?>("DataTransmission") ?? false;
                DataProtection = user.Field<bool?>("DataProtection") ?? false;
                MailNotification = user.Field<bool?>("MailNotification") ?? false;
                TPService = user.Field<bool?>("TPService") ?? false;
                AgentStatusCodeKey = user.Field<string>("AgentStatus");
                return true;
            }
        }
    }
}
