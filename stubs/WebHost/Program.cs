// Stand-in for a web server: renders a page of the web root above this bin/ to standard output.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public class Program : MarshalByRefObject
    {
        public void Render(string page) => HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, "", Console.Out));

        static void Main(string[] args)
        {
            var root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/..");
            ((Program)ApplicationHost.CreateApplicationHost(typeof(Program), "/", root)).Render(args[0]);
        }
    }
}
