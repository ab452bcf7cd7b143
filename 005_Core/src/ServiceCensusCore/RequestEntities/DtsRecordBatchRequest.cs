/*
 * Request body carrying a user id, a project id and a batch of record ids.
 */
namespace ServiceCensusCore.RequestEntities
{
    public class DtsRecordBatchRequest : JsonEntityBase
    {
        public int UserID { get; set; }
        public int Project { get; set; }
        public int[] RecordIDs { get; set; }
    }
}
