/*
 * Operation result extended with a redirect target and a message for the client.
 */
using System.Net.Http;

namespace ServiceCensusCore.RequestResponseEntities
{
    public class StandardResponse : Entities.Common.OperationResult
    {
        public string Redirect { get; set; }

        public string Message { get; set; }
    }
}
