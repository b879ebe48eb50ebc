// Stand-in of the utility libraries the code links: WELRODOR.Utils, the SCORM library's
// completion states and the platform's mail address check.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Mail;

namespace WELRODOR.Utils
{
    public static class CommonHelper
    {
        /// <summary>
        /// A DateTime as it is, text read as a date; null for empty or unreadable values.
        /// </summary>
        public static DateTime? GetDate(object value)
        {
            if (value is DateTime)
                return (DateTime)value;
            return value == null || value == DBNull.Value ? null : GetDateFromString(value.ToString());
        }

        /// <summary>
        /// Reads a date in the current culture's form or in ISO form; null when neither fits.
        /// </summary>
        public static DateTime? GetDateFromString(string value)
        {
            DateTime date;
            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;
            return null;
        }
    }

    /// <summary>
    /// Measures the time from its creation to EndTick.
    /// </summary>
    public class StopWatch
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public void EndTick()
        {
            _watch.Stop();
        }

        /// <summary>
        /// Milliseconds measured.
        /// </summary>
        public long TimeTaken
        {
            get { return _watch.ElapsedMilliseconds; }
        }
    }

    public static class StringExtensions
    {
        private const string InvalidFileNameChars = "\\/:*?\"<>|";

        /// <summary>
        /// Replaces every character that a file name may not hold.
        /// </summary>
        public static string SafeFileNameString(this string value, char replacement)
        {
            return new string(value.Select(c => c < ' ' || InvalidFileNameChars.IndexOf(c) >= 0 ? replacement : c).ToArray());
        }
    }
}

namespace Galvanix.Scorm.Lmslib.Activity
{
    public static class Scorm12
    {
        public enum CompletedStates
        {
            Completed
        }
    }
}

namespace Veldabex.BizObjects.Mail
{
    public static class RefactoredVeldabexMailMessage
    {
        /// <summary>
        /// Whether the text is one plain mail address; with requireDomain its host must hold a
        /// dot.
        /// </summary>
        public static bool IsMailAddressValid(string address, bool requireDomain)
        {
            try
            {
                MailAddress mail = new MailAddress(address);
                return mail.Address == address && (!requireDomain || mail.Host.Contains("."));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
