// Stand-in for the Service Bus relay: no relay ends TLS here and Mono's WCF can't listen on https,
// so the address is plain http at the namespace.
using System;

namespace Microsoft.ServiceBus
{
    public static class ServiceBusEnvironment
    {
        public static Uri CreateServiceUri(string scheme, string serviceNamespace, string servicePath) => new Uri("http://" + serviceNamespace + "/" + servicePath + "/");
    }
}
