using System.Text.RegularExpressions;

namespace MqUtilsNET
{
    /// <summary>
    /// MqHtmlUtils: HTML from outside (mail bodies) made fit to be stored.
    /// </summary>
    public static class MqHtmlUtils
    {
        /// <summary>
        /// Removes scripts, styles, comments and the control characters XML can't hold. useTidy asks for the HTML Tidy
        /// library, which is not here: both ways clean with these expressions.
        /// </summary>
        public static string CleanHTML(string html, bool useTidy)
        {
            html = Regex.Replace(html ?? "", @"<(script|style)\b.*?</\1\s*>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return Regex.Replace(html, @"[\x00-\x08\x0B\x0C\x0E-\x1F]", "");
        }
    }
}
