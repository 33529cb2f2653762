// Stand-in for a web server (IIS): renders one page of the web root (the folder above this exe's bin/)
// through Mono's ASP.NET to standard output.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public class Program : MarshalByRefObject
    {
        public void Render(string page)
        {
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, "", Console.Out));
            Console.Out.Flush();
        }

        static void Main(string[] args)
        {
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            var host = (Program)ApplicationHost.CreateApplicationHost(typeof(Program), "/", root);
            host.Render(args[0]);
        }
    }
}
