/*
 * Limits the shared handling in ServerExecutor to requests declared as application/json with a
 * UTF-8 charset.
 */
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server.Interfaces;

namespace Shared.Communication.Rest.Server
{
    public class JsonRestServerExecutor : ServerExecutor, IHttpExecutor
    {
        protected override string ContentType => "application/json; charset=utf-8";

        public JsonRestServerExecutor(IRestServerService service)
        {
            Service = service;
        }

        protected override bool IsInvalidContentType(string contentType)
        {
            if (contentType == null)
            {
                return true;
            }

            // Example: "application/json; charset=utf-8" passes after the trim, and bare
            // "application/json" passes with the default charset. "charset=UTF-8" fails because
            // the comparison is case-sensitive, and only the first parameter is checked.
            var contentTypeParts = contentType.Split(';');
            var charset = "charset=utf-8";

            if (contentTypeParts.Length > 1)
            {
                charset = contentTypeParts[1].Trim();
            }

            return contentTypeParts[0] != "application/json" || charset != "charset=utf-8";
        }
    }
}
