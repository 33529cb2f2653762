// Stand-in for the Service Bus relay: plain http at the namespace, as Mono's WCF can't listen on https.
using System;

namespace Microsoft.ServiceBus
{
    public static class ServiceBusEnvironment
    {
        /// <summary>
        /// The scheme argument is ignored; the real method uses it.
        /// </summary>
        public static Uri CreateServiceUri(string scheme, string serviceNamespace, string servicePath) => new Uri("http://" + serviceNamespace + "/" + servicePath + "/");
    }
}
