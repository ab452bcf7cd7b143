/*
 * Request parameters: query, layout, sort and field template ids for fetching a list.
 */
namespace ServiceCensusCore.RequestEntities
{
    public class GetListRequest : JsonEntityBase
    {
        public int QueryID { get; set; }
        public int LayoutID { get; set; }
        public int SortID { get; set; }
        public int FieldTemplate { get; set; }
    }

}
