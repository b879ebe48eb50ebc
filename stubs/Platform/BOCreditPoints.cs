// Stand-in of the learning platform's credit point (score) bookings, external items,
// qualifications and corrections, read from and written to the platform data. Every score here
// is the completion of an item or a manual booking; a cancelling score points at the score it
// cancels (StornoOf) and books its education time negative.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.Core;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects
{
    public class BOCreditPoints
    {
        /// <summary>
        /// Locks the booking for the exchanger; false when the exchanger exported it before.
        /// </summary>
        public static bool MarkScoreAsExported(Guid exchangerId, Guid scoreBookingId, int userId)
        {
            if (IsExported(exchangerId, scoreBookingId))
                return false;
            Database.AddRow("ScoreExport", exchangerId, scoreBookingId, userId, DateTime.Now);
            return true;
        }

        /// <summary>
        /// Stores the register's booking id and the start of the user's account, when given, on
        /// the score: -2 for an empty id, -1 for an unknown user, -3 for a score the user doesn't
        /// have, 0 when stored.
        /// </summary>
        public static int AssignExternalScoreId(Guid exchangerId, Guid scoreId, string externalId, int userId, DateTime? qualificationStart, int executingUserId)
        {
            if (string.IsNullOrEmpty(externalId))
                return -2;
            if (BOUser.Find(userId) == null)
                return -1;
            DataRow score = Score(scoreId);
            if (score == null || score.Field<int>("UserId") != userId)
                return -3;
            score["AcknowledgementInfo"] = externalId;
            if (qualificationStart.HasValue)
                score["QualificationStart"] = qualificationStart.Value;
            return 0;
        }

        /// <summary>
        /// True when a cancelling score exists for the score; its id is then handed back.
        /// </summary>
        public static bool ScoreHasStornoBooking(Guid scoreId, ref Guid stornoScoreId)
        {
            DataRow storno = Database.Rows("Score").LastOrDefault(r => r.Field<Guid?>("StornoOf") == scoreId);
            if (storno == null)
                return false;
            stornoScoreId = storno.Field<Guid>("Id");
            return true;
        }

        /// <summary>
        /// Books education time for a user without an item and returns the new score's id.
        /// </summary>
        public static Guid ManualScoreBooking(AppUser executingUser, Guid qualificationId, Guid? externalItemId, string title, int userId,
            DateTime startDate, DateTime endDate, int educationTime, string comment)
        {
            return AddScore(userId, qualificationId, externalItemId, null, title, startDate, endDate, educationTime, null, null, null, comment);
        }

        internal static Guid AddScore(int userId, Guid qualificationId, Guid? externalItemId, Guid? userStatusId, string title, DateTime startDate,
            DateTime endDate, int educationTime, string learningType, string learningContent, Guid? stornoOf, string comment)
        {
            Guid id = Guid.NewGuid();
            Database.AddRow("Score", id, userId, qualificationId, externalItemId, userStatusId, title, startDate, endDate, educationTime,
                learningType, learningContent, stornoOf, null, null, comment);
            return id;
        }

        private static bool IsExported(Guid exchangerId, Guid scoreId)
        {
            return Database.Rows("ScoreExport").Any(r => r.Field<Guid>("ExchangerId") == exchangerId && r.Field<Guid>("ScoreId") == scoreId);
        }

        internal static DataRow Score(Guid scoreId)
        {
            return Database.Rows("Score").FirstOrDefault(r => r.Field<Guid>("Id") == scoreId);
        }

        public static class GDV
        {
            /// <summary>
            /// Bookings (or, with storno, cancelling bookings) of the exchanger's qualification that
            /// the register doesn't know yet and that the exchanger hasn't exported; a cancelling
            /// booking carries the register id of the booking it cancels.
            /// </summary>
            public static DataTable GetGdvScores(Mandator mandator, Guid exchangerId, bool storno, int maxRecords)
            {
                DataTable scores = new DataTable();
                scores.Columns.Add("scorebooking_id", typeof(Guid));
                scores.Columns.Add("export_score_id", typeof(Guid));
                scores.Columns.Add("user_id", typeof(int));
                scores.Columns.Add("registernumber", typeof(string));
                scores.Columns.Add("firstname", typeof(string));
                scores.Columns.Add("lastname", typeof(string));
                scores.Columns.Add("title", typeof(string));
                scores.Columns.Add("startDate", typeof(DateTime));
                scores.Columns.Add("endDate", typeof(DateTime));
                scores.Columns.Add("educationTime", typeof(int));
                scores.Columns.Add("learningContent", typeof(string));
                scores.Columns.Add("learningType", typeof(string));
                scores.Columns.Add("acknowledgementInfo", typeof(string));

                Guid qualificationId = Database.Rows("ExchangerQualification").Where(r => r.Field<Guid>("Id") == exchangerId)
                    .Select(r => r.Field<Guid>("QualificationId")).FirstOrDefault();
                foreach (DataRow score in Database.Rows("Score").ToList())
                {
                    DataRow user = BOUser.Find(score.Field<int>("UserId"));
                    Guid? stornoOf = score.Field<Guid?>("StornoOf");
                    if (score.Field<Guid>("QualificationId") != qualificationId || stornoOf.HasValue != storno || user == null
                        || user.Field<Guid>("MandatorId") != mandator.Id || !string.IsNullOrEmpty(score.Field<string>("AcknowledgementInfo"))
                        || IsExported(exchangerId, score.Field<Guid>("Id")))
                        continue;
                    if (maxRecords > 0 && scores.Rows.Count >= maxRecords)
                        break;
                    scores.Rows.Add(score["Id"], score["Id"], score["UserId"], user["RegisterNumber"], user["Firstname"], user["Lastname"],
                        score["Title"], score["StartDate"], score["EndDate"], score["EducationTime"], score["LearningContent"],
                        score["LearningType"], storno ? Score(stornoOf.Value)["AcknowledgementInfo"] : DBNull.Value);
                }
                return scores;
            }

            /// <summary>
            /// Acknowledges the cancelling booking of the user's booking with the register id: -2
            /// for an empty id, -1 for an unknown user, -3 when no such cancelling booking exists.
            /// </summary>
            public static int AssignCancelationExternalScoreId(string externalId, int userId, Guid qualificationId, DateTime? qualificationStart, int executingUserId)
            {
                if (string.IsNullOrEmpty(externalId))
                    return -2;
                if (BOUser.Find(userId) == null)
                    return -1;
                DataRow storno = Database.Rows("Score").FirstOrDefault(r => r.Field<int>("UserId") == userId
                    && r.Field<Guid>("QualificationId") == qualificationId && r.Field<Guid?>("StornoOf").HasValue
                    && Score(r.Field<Guid>("StornoOf")).Field<string>("AcknowledgementInfo") == externalId);
                if (storno == null)
                    return -3;
                storno["AcknowledgementInfo"] = externalId;
                if (qualificationStart.HasValue)
                    storno["QualificationStart"] = qualificationStart.Value;
                return 0;
            }

            /// <summary>
            /// The user's newest score (or cancelling score) of the item, limited to the register id
            /// when one is given; hands back the user's status of the item with it.
            /// </summary>
            public static Guid GetScoreIdForItem(Guid externalItemId, int state, int userId, bool storno, string referenceId, ref Guid userStatusId)
            {
                DataRow score = Database.Rows("Score").LastOrDefault(r => r.Field<Guid?>("ExternalItemId") == externalItemId
                    && r.Field<int>("UserId") == userId && r.Field<Guid?>("StornoOf").HasValue == storno
                    && (string.IsNullOrEmpty(referenceId) || r.Field<string>("AcknowledgementInfo") == referenceId));
                if (score == null)
                    return Guid.Empty;
                userStatusId = score.Field<Guid?>("UserStatusId") ?? Guid.Empty;
                return score.Field<Guid>("Id");
            }

            /// <summary>
            /// Whether the user has a score with the register id; without stornos, scores that were
            /// cancelled don't count.
            /// </summary>
            public static bool AcknowledgeInfoExists(string acknowledgeInformation, int userId, bool includeStornos)
            {
                return Database.Rows("Score").Any(r => r.Field<int>("UserId") == userId && r.Field<string>("AcknowledgementInfo") == acknowledgeInformation
                    && (includeStornos || !Database.Rows("Score").Any(s => s.Field<Guid?>("StornoOf") == r.Field<Guid>("Id"))));
            }

            public static bool ScoreIdExists(Guid scoreId, int userId)
            {
                DataRow score = Score(scoreId);
                return score != null && score.Field<int>("UserId") == userId;
            }
        }
    }

    /// <summary>
    /// Items completed outside the platform.
    /// </summary>
    public class BOExternalItems
    {
        public class BOExternalItem
        {
            public Guid? ID { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public string Organizer { get; set; }
        }

        public static Guid UnknownScoreableItemExists(int learningType, string learningContent, string title, int educationTime,
            DateTime startDate, DateTime endDate, Guid mandatorId)
        {
            return Database.Rows("ExternalItem").Where(r => r.Field<Guid>("MandatorId") == mandatorId && r.Field<int>("LearningType") == learningType
                && (r.Field<string>("LearningContent") ?? string.Empty) == (learningContent ?? string.Empty) && r.Field<string>("Title") == title
                && r.Field<int>("EducationTime") == educationTime && r.Field<DateTime>("StartDate") == startDate && r.Field<DateTime>("EndDate") == endDate)
                .Select(r => r.Field<Guid>("Id")).FirstOrDefault();
        }

        /// <summary>
        /// Creates the item and hands back its id; 0 when saved.
        /// </summary>
        public static int Save(ref BOExternalItem item, ItemType type, int learningType, string learningContent, int languageId, string title,
            string shortTitle, string description, int educationTime, bool active, bool scoreable, Guid mandatorId, AppUser user)
        {
            item.ID = Guid.NewGuid();
            Database.AddRow("ExternalItem", item.ID, mandatorId, null, title, learningType, learningContent, educationTime,
                item.StartDate, item.EndDate, item.Organizer);
            return 0;
        }

        internal static DataRow Item(Guid externalItemId)
        {
            return Database.Rows("ExternalItem").FirstOrDefault(r => r.Field<Guid>("Id") == externalItemId);
        }

        /// <summary>
        /// Completes the item for the users in the given period, which books their scores in the
        /// item's qualification; without newAssignment a user who completed it already is left.
        /// </summary>
        public static bool AssignUsers(Guid externalItemId, AppUser executingUser, List<int> userIds, bool newAssignment, DateTime startDate, DateTime endDate)
        {
            DataRow item = Item(externalItemId);
            if (item == null)
                return false;
            string learningType = Database.Rows("LearningType").Where(r => r.Field<int>("ReferenceId") == item.Field<int>("LearningType"))
                .Select(r => r.Field<string>("Key")).FirstOrDefault();
            foreach (int userId in userIds)
            {
                if (!newAssignment && Database.Rows("Score").Any(r => r.Field<Guid?>("ExternalItemId") == externalItemId && r.Field<int>("UserId") == userId))
                    continue;
                BOCreditPoints.AddScore(userId, item.Field<Guid>("QualificationId"), externalItemId, Guid.NewGuid(), item.Field<string>("Title"),
                    startDate, endDate, item.Field<int>("EducationTime"), learningType, item.Field<string>("LearningContent"), null, null);
            }
            return true;
        }
    }

    public class BOQualifications
    {
        public static bool AssignItemToQualification(Guid qualificationId, Guid externalItemId)
        {
            DataRow item = BOExternalItems.Item(externalItemId);
            if (item == null)
                return false;
            item["QualificationId"] = qualificationId;
            return true;
        }

        public static bool UserIsMemberOfQualification(Guid qualificationId, int userId)
        {
            return Database.Rows("QualificationMember").Any(r => r.Field<Guid>("QualificationId") == qualificationId && r.Field<int>("UserId") == userId);
        }
    }

    public class BOCorrections
    {
        /// <summary>
        /// Takes back the user's completion of an item: the status goes and a cancelling score is
        /// booked against the completion's score.
        /// </summary>
        public static bool RemoveUserItemStatus(Guid userStatusId)
        {
            DataRow score = Database.Rows("Score").FirstOrDefault(r => r.Field<Guid?>("UserStatusId") == userStatusId);
            if (score == null)
                return false;
            score["UserStatusId"] = DBNull.Value;
            BOCreditPoints.AddScore(score.Field<int>("UserId"), score.Field<Guid>("QualificationId"), score.Field<Guid?>("ExternalItemId"), null,
                score.Field<string>("Title"), score.Field<DateTime>("StartDate"), score.Field<DateTime>("EndDate"), -score.Field<int>("EducationTime"),
                score.Field<string>("LearningType"), score.Field<string>("LearningContent"), score.Field<Guid>("Id"), null);
            return true;
        }
    }
}
