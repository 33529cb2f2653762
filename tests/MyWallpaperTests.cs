using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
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
        private static readonly BlobContainerClient Wallpapers = new BlobContainerClient("UseDevelopmentStorage=true", "wallpapers");

        private static string UploadPng(int width, int height)
        {
            var name = Guid.NewGuid() + ".png";
            var stream = new MemoryStream();
            new Bitmap(width, height).Save(stream, ImageFormat.Png);
            stream.Seek(0, SeekOrigin.Begin);
            Wallpapers.CreateIfNotExists();
            Wallpapers.UploadBlob(name, stream);
            return name;
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 30 && !condition(); i++)
                Thread.Sleep(1000);
            Assert.True(condition());
        }

        private static ProcessStartInfo Mono(string exe, string workingDirectory)
        {
            return new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory };
        }

        [Fact]
        public void ContentPageFillsTheMasterPagesTitleAndBody()
        {
            var start = Mono(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../001_MyWallpaperViewsShared/src/bin/WebHost.exe"), ".");
            start.Arguments += " Default.aspx";
            var page = Process.Start(start).StandardOutput.ReadToEnd();
            Assert.Matches(@"<title>\s*MyWallpaper\s*</title>", page);
            Assert.Matches(@"<body>\s*<h1>Wallpapers for everyone</h1>\s*</body>", page);
        }

        [Fact]
        public void QueuedWallpapersGetThumbnailsOfAtMost128Pixels()
        {
            var queue = new QueueClient("UseDevelopmentStorage=true", "incoming");
            queue.CreateIfNotExists();
            var landscape = UploadPng(300, 200);
            var portrait = UploadPng(200, 300);
            queue.SendMessage(landscape);
            queue.SendMessage(portrait);

            var role = new WorkerRole();
            Assert.True(role.OnStart());
            new Thread(role.Run) { IsBackground = true }.Start();

            var thumbnails = new BlobContainerClient("UseDevelopmentStorage=true", "thumbnails");
            foreach (var expected in new[] { Tuple.Create(landscape, new Size(128, 85)), Tuple.Create(portrait, new Size(85, 128)) })
            {
                var blob = thumbnails.GetBlobClient(expected.Item1);
                WaitFor(() => blob.Exists().Value);
                var properties = blob.GetProperties().Value;
                Assert.Equal("image/jpeg", properties.ContentType);
                Assert.Equal("public, max-age=31556926", properties.CacheControl);
                var image = Image.FromStream(blob.DownloadContent().Value.Content.ToStream());
                Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
                Assert.Equal(expected.Item2, image.Size);
            }
            WaitFor(() => queue.GetProperties().Value.ApproximateMessagesCount == 0);
            Assert.Equal(PublicAccessType.BlobContainer, Wallpapers.GetAccessPolicy().Value.BlobPublicAccess);
            Assert.Equal(PublicAccessType.BlobContainer, thumbnails.GetAccessPolicy().Value.BlobPublicAccess);
        }

        [Fact]
        public void ChangingSettingsAsksForRestart()
        {
            new WorkerRole().OnStart();
            var changing = (EventHandler<RoleEnvironmentChangingEventArgs>)typeof(RoleEnvironment)
                .GetField("Changing", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var settingChange = new RoleEnvironmentChangingEventArgs { Changes = new[] { new RoleEnvironmentConfigurationSettingChange() } };
            var noChange = new RoleEnvironmentChangingEventArgs { Changes = new RoleEnvironmentChange[0] };
            changing(null, settingChange);
            changing(null, noChange);
            Assert.True(settingChange.Cancel);
            Assert.False(noChange.Cancel);
        }
    }
}
