// Stand-in for EnableCorsAttribute of the NuGet package Microsoft.AspNet.WebApi.Cors, which is
// not served here: an action filter that adds the CORS headers to the action's response.
using System;
using System.Linq;
using System.Web.Http.Filters;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class EnableCorsAttribute : ActionFilterAttribute
    {
        private readonly string[] origins;
        private readonly string headers;
        private readonly string methods;

        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            this.origins = origins.Split(',').Select(o => o.Trim()).ToArray();
            this.headers = headers;
            this.methods = methods;
        }

        /// <summary>
        /// Allows the request's origin when it is listed, or any origin for "*".
        /// </summary>
        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            var response = context.Response;
            if (response == null || !context.Request.Headers.Contains("Origin")) return;
            string origin = context.Request.Headers.GetValues("Origin").First();
            if (origins.Contains("*"))
                origin = "*";
            else if (!origins.Contains(origin, StringComparer.OrdinalIgnoreCase))
                return;
            response.Headers.Add("Access-Control-Allow-Origin", origin);
            response.Headers.Add("Access-Control-Allow-Headers", headers);
            response.Headers.Add("Access-Control-Allow-Methods", methods);
        }
    }
}
