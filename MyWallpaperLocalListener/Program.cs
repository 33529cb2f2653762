/*
 * Mirrors every blob in the "wallpapers" storage container into a local "wallpapers" folder, then
 * hosts WallpaperService as a web endpoint at a Service Bus HTTPS address. Main starts the
 * download loop before opening the host, so images reach the folder that SetWallpaper later reads
 * from. Both sides use the same relative folder name, resolved against the current working
 * directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.ServiceBus;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure.StorageClient.Protocol;
using System.Configuration;

namespace MyWallpaperLocalListener
{
    class Program
    {
        static void DownloadForever(string connectionString)
        {
            Console.WriteLine(string.Format("Downloading to {0}...", Path.GetFullPath("wallpapers")));
            var account = CloudStorageAccount.Parse(connectionString);
            var container = account.CreateCloudBlobClient().GetContainerReference("wallpapers");
            // CreateDirectory does nothing if the folder already exists, so a restart keeps the
            // files it has already downloaded.
            Directory.CreateDirectory("wallpapers");
            
            // The thread is a foreground thread and its loop never exits, so the process keeps
            // running after Main returns.
            new Thread(() =>
                           {
                               while (true)
                               {
                                   foreach (IListBlobItem i in container.ListBlobs())
                                   {
                                       // A blob is downloaded only when no local file has its last
                                       // URI segment as its name, so a changed blob that keeps its
                                       // name is not fetched again.
                                       if (!File.Exists(Path.Combine("wallpapers", i.Uri.Segments.Last())))
                                       {
                                           Console.WriteLine("Downloading " + i.Uri.Segments.Last());
                                           ((CloudBlob)i).DownloadToFile(Path.Combine("wallpapers", i.Uri.Segments.Last()));
                                       }
                                   }

                                   // The container is polled every 10 seconds.
                                   Thread.Sleep(TimeSpan.FromSeconds(10));
                               }
                           }).Start();

        }

        static void Main(string[] args)
        {
            DownloadForever(ConfigurationManager.AppSettings["DataConnectionString"]);
            
            var serviceNamespace = ConfigurationManager.AppSettings["ServiceBusNamespace"];
            // The address is built from the scheme, the configured namespace and the path
            // "ChangeWallpaper".
            var address = ServiceBusEnvironment.CreateServiceUri("https", serviceNamespace, "ChangeWallpaper");

            var host = new System.ServiceModel.Web.WebServiceHost(typeof(WallpaperService), address);
            host.Open();
            Console.WriteLine("Listening at " + address);
            // The relay host stays open until a line is entered on the console.
            Console.ReadLine();
            host.Close();
        }
    }

}
