// Stand-in for WebFaultException, missing from Mono: a fault carrying the status's name.
using System.Net;

namespace System.ServiceModel.Web
{
    public class WebFaultException : FaultException
    {
        /// <summary>
        /// Only names the status; the real class also sets it on the response.
        /// </summary>
        public WebFaultException(HttpStatusCode statusCode) : base(statusCode.ToString())
        {
        }
    }
}
