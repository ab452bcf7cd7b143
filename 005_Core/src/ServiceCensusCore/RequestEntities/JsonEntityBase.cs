/*
 * Base for request entities whose ToString returns their JSON serialization.
 */
using MqUtilsNET;

namespace ServiceCensusCore.RequestEntities
{
    public class JsonEntityBase
    {
        public override string ToString()
        {
            return VNString.JSON_Serialize(this);
        }
    }
}
