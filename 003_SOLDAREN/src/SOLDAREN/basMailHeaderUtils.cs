using System;
using System.Globalization;
using System.Text.RegularExpressions;
using CHILKATMAILLib2;

namespace SoldaRen
{
    public static class basMailHeaderUtils
    {
        /// <summary>
        /// The date the mail server received the mail, in UTC: the date after the last ';' of its (latest) Received
        /// header, as "Tue, 1 Jul 2003 10:52:37 +0200". False when there is none to read.
        /// </summary>
        public static bool GetReceivedDateUTC(ChilkatEmail2 mail, ref DateTime receivedUTC)
        {
            string received = mail.GetHeaderField("Received") ?? "";
            Match date = Regex.Match(received.Substring(received.LastIndexOf(';') + 1), @"(\d{1,2} \w{3} \d{4} \d{1,2}:\d{2}(:\d{2})?) ?([+-]\d{2})(\d{2})");
            DateTimeOffset value;
            if (received.IndexOf(';') < 0 || !DateTimeOffset.TryParseExact(date.Groups[1].Value + " " + date.Groups[3].Value + ":" + date.Groups[4].Value,
                new[] { "d MMM yyyy H:mm:ss zzz", "d MMM yyyy H:mm zzz" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                return false;
            receivedUTC = value.UtcDateTime;
            return true;
        }
    }
}
