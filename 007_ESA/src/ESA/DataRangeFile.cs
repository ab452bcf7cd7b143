namespace VNExtConnector
{
    class DataRangeFile
    {
        /// <summary>
        /// For range 1 to 100 this gives "_1-100.range.xml"; FileDiffSuffix gives
        /// "_1-100.diff.xml".
        /// </summary>
        public static string FileSuffix(int firstInRange, int lastInRange)
        {
            return "_" + firstInRange + "-" + lastInRange + ".range.xml";
        }
        public static string FileDiffSuffix(int firstInRange, int lastInRange)
        {
            return "_" + firstInRange + "-" + lastInRange + ".diff.xml";
        }
    }
}
