/*
 * Integration tests run against local development storage and drive the programs end to end. A
 * worker role is started in process on a background thread, while the web host and the local
 * listener run as separate mono processes whose standard output is read and matched. UploadPng
 * puts uniquely named blank PNGs into the shared wallpapers container, and WaitFor polls the
 * storage or process until the expected result appears. Each listener run gets its own temporary
 * folder, which is used as its home, temp and working folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Queues;
using Microsoft.WindowsAzure.ServiceRuntime;
using ThumbnailGenerator;
using Xunit;

namespace MyWallpaper.Tests
{
    public class MyWallpaperTests
    {
        private const string Storage = "UseDevelopmentStorage=true";
        /// <summary>
        /// Shared by UploadPng and by the check on the container's public access level.
        /// </summary>
        private static readonly BlobContainerClient Wallpapers = new BlobContainerClient(Storage, "wallpapers");

        private static string UploadPng(int width, int height)
        {
            // A GUID name keeps repeated runs and parallel tests from colliding on a blob or
            // folder name.
            var name = Guid.NewGuid() + ".png";
            var stream = new MemoryStream();
            new Bitmap(width, height).Save(stream, ImageFormat.Png);
            // The stream must be rewound after saving, or the upload would start at its end and
            // send no bytes.
            stream.Position = 0;
            Wallpapers.CreateIfNotExists();
            Wallpapers.UploadBlob(name, stream);
            return name;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and fails once 300 checks in a row have been false, so the wait
            // lasts about 30 seconds, plus whatever time each check itself takes.
            for (var i = 0; !condition(); i++)
            {
                Assert.True(i < 300);
                Thread.Sleep(100);
            }
        }

        private static void AssertImage(Image image, ImageFormat format, Size size)
        {
            Assert.Equal(format, image.RawFormat);
            Assert.Equal(size, image.Size);
        }

        private static Process Mono(string exe, string arguments, string folder)
        {
            // The exe path is quoted so that a folder name with spaces stays one argument.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder };
            // Pointing HOME at the folder makes the child keep its per-user files there, including
            // the Mono registry that the listener test inspects.
            start.EnvironmentVariables["HOME"] = start.EnvironmentVariables["TMPDIR"] = folder;
            return Process.Start(start);
        }

        [Fact]
        public void ContentPageFillsTheMasterPage()
        {
            // Runs WebHost.exe on Default.aspx and reads the rendered page until the process
            // closes its output.
            var page = Mono(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../MyWallpaper/bin/WebHost.exe"), "Default.aspx", Path.GetTempPath()).StandardOutput.ReadToEnd();
            Assert.Matches(@"<title>\s*MyWallpaper\s*</title>", page);
            Assert.Matches(@"<body>\s*<h1>Wallpapers for everyone</h1>\s*</body>", page);
        }

        [Fact]
        public void QueuedWallpapersGetThumbnails()
        {
            var queue = new QueueClient(Storage, "incoming");
            queue.CreateIfNotExists();
            var names = new[] { UploadPng(300, 200), UploadPng(200, 300) };
            // A name with no uploaded blob: the final wait expects exactly one message to remain
            // in the queue after the two real ones are handled.
            queue.SendMessage(Guid.NewGuid() + ".png");
            queue.SendMessage(names[0]);
            queue.SendMessage(names[1]);
            var role = new WorkerRole();
            Assert.True(role.OnStart());
            // As a background thread, the role's Run does not keep the test process alive after
            // the test ends.
            new Thread(role.Run) { IsBackground = true }.Start();

            var thumbnails = new BlobContainerClient(Storage, "thumbnails");
            for (var n = 0; n < 2; n++)
            {
                var blob = thumbnails.GetBlobClient(names[n]);
                WaitFor(() => blob.Exists().Value);
                var properties = blob.GetProperties().Value;
                Assert.Equal("image/jpeg; public, max-age=31556926", properties.ContentType + "; " + properties.CacheControl);
                // The longer side becomes 128 and the other side is scaled to keep the ratio:
                // 300×200 gives 128 × 200/300 = 85.3, so 128×85.
                AssertImage(Image.FromStream(blob.OpenRead()), ImageFormat.Jpeg, n == 0 ? new Size(128, 85) : new Size(85, 128));
            }
            WaitFor(() => queue.GetProperties().Value.ApproximateMessagesCount == 1);
            Assert.Equal(PublicAccessType.BlobContainer, Wallpapers.GetAccessPolicy().Value.BlobPublicAccess);
            Assert.Equal(PublicAccessType.BlobContainer, thumbnails.GetAccessPolicy().Value.BlobPublicAccess);
        }

        [Fact]
        public void ChangingSettingsAskForRestart()
        {
            new WorkerRole().OnStart();
            // A field-like event is stored in a private static field of the same name, so reading
            // it gives the handlers that OnStart attached and lets the test raise Changing.
            var changing = (Delegate)typeof(RoleEnvironment).GetField("Changing", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var settingChange = new RoleEnvironmentChangingEventArgs { Changes = new[] { new RoleEnvironmentConfigurationSettingChange() } };
            var noChange = new RoleEnvironmentChangingEventArgs { Changes = new RoleEnvironmentChange[0] };
            changing.DynamicInvoke(null, settingChange);
            changing.DynamicInvoke(null, noChange);
            // A setting change must set Cancel, which asks for a restart, while an empty change
            // list must leave it false.
            Assert.True(settingChange.Cancel && !noChange.Cancel);
        }

        [Fact]
        public void ListenerMirrorsWallpapersAndSetsTheChosenOne()
        {
            var names = new[] { UploadPng(30, 20), UploadPng(20, 30) };
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), names[0])).FullName;
            // Mono keeps each registry key as a folder holding values.xml, so this is where the
            // listener's desktop settings are expected to appear.
            var desktopKey = Directory.CreateDirectory(Path.Combine(folder, ".mono/registry/CurrentUser/control panel/desktop")).FullName;
            var listener = Mono(Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("tests", "MyWallpaperLocalListener"), "MyWallpaperLocalListener.exe"), "", folder);
            try
            {
                // Each check reads one line and blocks until that line arrives, so the limit
                // counts lines rather than strictly bounding the time.
                WaitFor(() => listener.StandardOutput.ReadLine().StartsWith("Listening at"));
                WaitFor(() => names.All(name => File.Exists(Path.Combine(folder, "wallpapers", name))));
                var address = "http://localhost:8080/ChangeWallpaper/SetWallpaper?id=";
                for (var n = 0; n < 2; n++)
                {
                    // The reply must name the chosen wallpaper and a counter that goes 0, then 1,
                    // across the two requests.
                    Assert.Matches("to " + names[n] + @"\. .* annoyer #" + n + " ", new WebClient().DownloadString(address + names[n]));
                    AssertImage(Image.FromFile(Path.Combine(folder, "wallpaper.bmp")), ImageFormat.Bmp, n == 0 ? new Size(30, 20) : new Size(20, 30));
                }
                var values = Path.Combine(desktopKey, "values.xml");
                WaitFor(() => File.Exists(values));
                // In the Windows desktop settings, style 2 with tiling 0 means a stretched,
                // untiled wallpaper.
                Assert.Matches(@"""WallpaperStyle""\s*type=""string"">2<", File.ReadAllText(values));
                Assert.Matches(@"""TileWallpaper""\s*type=""string"">0<", File.ReadAllText(values));
                // A ProtocolError status means the server answered with an HTTP error status, so
                // an id that leaves the folder is refused.
                Assert.Equal(WebExceptionStatus.ProtocolError, Assert.Throws<WebException>(() => new WebClient().DownloadString(address + "../x.png")).Status);
            }
            finally
            {
                // Killing the listener in finally keeps it from outliving a failed assertion and
                // holding the port.
                listener.Kill();
            }
            // Reads what the listener wrote before it was killed.
            Assert.Contains("Desktop wallpaper: " + Path.Combine(folder, "wallpaper.bmp"), listener.StandardOutput.ReadToEnd());
        }
    }
}
