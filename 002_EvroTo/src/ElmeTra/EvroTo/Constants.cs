/*
 * Shared read-only values: the evaluator loop's timing limits, and the folder, file, namespace,
 * XPath and attribute names used to read session credentials from the service XML file.
 */
using System.Linq;

namespace EvroTo
{
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public class Constants
    {
        /// <summary>
        /// Milliseconds; each wait is cut into slices no longer than this, so a stop request is
        /// seen within about five seconds.
        /// </summary>
        public static readonly int MaxSleepTime = 5000;               // Maximum time to sleep

        /// <summary>
        /// Minutes between evaluation passes, used when the configured frequency cannot be read.
        /// </summary>
        public static readonly int DefaultFrequency = 1;

        // Related to the session read from the config file
        public static readonly string PelsaVikService = @"PelsaVik\Service";
        public static readonly string CenServiceFile = @"CenService.xml";
        public static readonly string zNameSpace = @"z";
        public static readonly string zNameSpaceValue = @"#RowsetSchema";
        public static readonly string xpathSessionData = @"// z:row";
        public static readonly string zUserName = @"tUser";
        public static readonly string zPassword = @"tPsw";
        public static readonly string xSessionInfo = @"tSessionInfo";
    }
}
