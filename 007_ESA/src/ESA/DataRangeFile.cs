namespace VNExtConnector
{
    class DataRangeFile
    {
        public static string FileSuffix(int firstInRange, int LastInRange)
        {
            return "_" + firstInRange + "-" + LastInRange + ".range.xml";
        }
        public static string FileDiffSuffix(int firstInRange, int LastInRange)
        {
            return "_" + firstInRange + "-" + LastInRange + ".diff.xml";
        }
    }
}
