/*
 * Limits the shared ServerExecutor handling to form bodies.
 */
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server.Interfaces;

namespace Shared.Communication.Rest.Server
{
    public class WwwFormRestServerExecutor : ServerExecutor, IHttpExecutor
    {
        protected override string ContentType => "application/x-www-form-urlencoded";

        public WwwFormRestServerExecutor(IRestServerService service)
        {
            Service = service;
        }

        protected override bool IsInvalidContentType(string contentType)
        {
            // The match is exact and case-sensitive, so a type with a charset parameter is
            // rejected.
            return contentType == null || contentType != ContentType;
        }
    }
}
