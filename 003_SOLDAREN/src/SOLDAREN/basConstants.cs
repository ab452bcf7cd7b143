namespace SoldaRen
{
    /// <summary>
    /// basConstants: the constants of SoldaRen; those of the services' logon file are EvroTo's.
    /// </summary>
    public static class basConstants
    {
        public const string SEMI_COLON = ";";
        public const string TEMP_DATA_DIR = "Temp";     // under a project's data files: the attachments of the mails being integrated
        public const string EML_EXTENSION = ".eml";
        public static readonly int MAX_SLEEP_TIME = EvroTo.Constants.MaxSleepTime;
        public static readonly string PELSAVIK_SERVICE = EvroTo.Constants.PelsaVikService;
        public static readonly string CEN_SERVICE_FILE = EvroTo.Constants.CenServiceFile;
        public static readonly string Z_NAMESPACE = EvroTo.Constants.zNameSpace;
        public static readonly string Z_NAMESPACE_VALUE = EvroTo.Constants.zNameSpaceValue;
        public static readonly string X_PATH_SESSION_DATA = EvroTo.Constants.xpathSessionData;
        public static readonly string Z_USERNAME = EvroTo.Constants.zUserName;
        public static readonly string Z_PASSWORD = EvroTo.Constants.zPassword;
        public static readonly string X_SESSION_INFO = EvroTo.Constants.xSessionInfo;
    }
}
