/*
 * Serves a GET request naming an image in the local wallpapers folder and makes that image the
 * desktop background. It checks that the resolved path stays inside the folder, saves the image as
 * a BMP in the temp directory, writes the desktop style values to the registry, and applies the
 * file through SystemParametersInfo. The static counter n is shared by all requests and is
 * incremented atomically for the reply text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace MyWallpaperLocalListener
{
    [ServiceBehavior(Name = "WallpaperService",
                     Namespace = "http://wallpaper.zalvotix.example/")]
    public class WallpaperService : IWallpaperService
    {
        private const int SPI_SETDESKWALLPAPER = 20;
        /// <summary>
        /// UPDATEINIFILE saves the new setting to the user profile, and SENDWININICHANGE broadcasts
        /// the change to running windows.
        /// </summary>
        private const int SPIF_UPDATEINIFILE = 0x1;
        private const int SPIF_SENDWININICHANGE = 0x2;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        static int n = 0;

        public Stream SetWallpaper(string id)
        {
            WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain";
            
            // The trailing separator stops a sibling folder such as "wallpapers2" from passing the
            // prefix test.
            var wallpaperFolder = Path.GetFullPath("wallpapers") + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments, so an id of "../x.jpg" resolves to the parent
            // folder and is rejected.
            var contentSourceUrl = Path.GetFullPath(Path.Combine("wallpapers", id));
            if (!IsInsideFolder(contentSourceUrl, wallpaperFolder))
                throw new WebFaultException(HttpStatusCode.BadRequest);
            contentSourceUrl = contentSourceUrl.Replace(" ", "%20");
            contentSourceUrl = contentSourceUrl.Replace("visual%20studio%202010", "visual studio 2010");
            var contentSourceUri = new Uri(contentSourceUrl);
            // The check is repeated on the path as the URI parses it, and any URI that is not a
            // file URI is rejected.
            if (!contentSourceUri.IsFile || !IsInsideFolder(Path.GetFullPath(contentSourceUri.LocalPath), wallpaperFolder))
                throw new WebFaultException(HttpStatusCode.BadRequest);
            var imageStream = new WebClient().OpenRead(contentSourceUri);
            var backgroundImage = Image.FromStream(imageStream);

            // Every call writes to the same temp file, replacing the previous BMP.
            string filename = Path.Combine(Path.GetTempPath(), "wallpaper.bmp");
            backgroundImage.Save(filename, System.Drawing.Imaging.ImageFormat.Bmp);
            backgroundImage.Dispose();
            imageStream.Dispose();

            Console.WriteLine(string.Format("[{0}] Wallpaper {1}", DateTime.Now, id));
            
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true);
            // A style of "2" with tiling set to "0" stretches the image to fill the screen.
            key.SetValue(@"WallpaperStyle", 2.ToString());
            key.SetValue(@"TileWallpaper", 0.ToString());

            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, filename, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);

            var message =
                string.Format(
                    "You changed my wallpaper to {0}.  That was really annoying.  Please don't do it again.  You're annoyer #{1} since last start.",
                    id, Interlocked.Increment(ref n) - 1);

            // Characters in the id that are not ASCII are encoded as '?'.
            return new MemoryStream(Encoding.ASCII.GetBytes(message));

        }

        private static bool IsInsideFolder(string fullPath, string folder)
        {
            // The length test rejects the folder itself, for example when the id is empty, and the
            // match ignores case to fit Windows paths.
            return fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                   && fullPath.Length > folder.Length;
        }

    }

    [ServiceContract(Name = "WallpaperContract",
                   Namespace = "http://wallpaper.zalvotix.example/REST")]
    public interface IWallpaperService
    {
        /// <summary>
        /// With no UriTemplate, WebGet exposes the operation at "SetWallpaper" and reads id from
        /// the query string.
        /// </summary>
        [OperationContract]
        [WebGet]
        Stream SetWallpaper(string id);
    }
}
