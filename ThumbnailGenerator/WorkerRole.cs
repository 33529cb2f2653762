/*
 * Runs a worker that turns images into small JPEG thumbnails. OnStart must come first: it
 * registers the configuration publisher that Run relies on when it reads the storage connection
 * setting, and a handler that restarts the instance when settings change. Run makes sure the
 * "incoming" queue and both blob containers exist and opens the containers to public read. It then
 * polls the queue forever. Each message's text names a blob in wallpapers, which is downloaded,
 * shrunk by CreateThumbnail and uploaded under the same name to thumbnails.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.StorageClient;
using System.Drawing;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ThumbnailGenerator
{
    public class WorkerRole : RoleEntryPoint
    {
        /// <summary>
        /// Scales the longer side to 128 pixels and keeps the aspect ratio with integer division.
        /// The caller gets a JPEG stream positioned at 0 and must dispose it.
        /// </summary>
        private Stream CreateThumbnail(Stream input)
        {
            Bitmap bitmap = new Bitmap(input);
            int width = 0;
            int height = 0;
            
            // Landscape images fix the width; square and portrait images take the else branch. For
            // example, 1920x1080 gives 128 wide and 128*1080/1920 = 72 high, and a square image
            // gives 128x128.
            if (bitmap.Width > bitmap.Height)
            {
                width = 128;
                // Math.Max keeps very thin images from rounding down to a zero dimension, which
                // Bitmap would reject.
                height = Math.Max(1, 128 * bitmap.Height / bitmap.Width);
            }
            else
            {
                height = 128;
                width = Math.Max(1, 128 * bitmap.Width / bitmap.Height);
            }

            // Create new image at dimensions
            Bitmap thumbnail = new Bitmap(width, height);
            // The source, thumbnail and Graphics are disposed on return, but memoryStream is not,
            // since it is handed back to the caller.
            using (bitmap)
            using (thumbnail)
            using (Graphics graphic = Graphics.FromImage(thumbnail))
            {
                graphic.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphic.SmoothingMode = SmoothingMode.AntiAlias;
                graphic.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphic.DrawImage(bitmap, 0, 0, width, height);
                MemoryStream memoryStream = new MemoryStream();
                thumbnail.Save(memoryStream, ImageFormat.Jpeg);
                // Rewinds so the upload reads the JPEG from its first byte rather than from the
                // end.
                memoryStream.Seek(0, SeekOrigin.Begin);

                return memoryStream;
            }
        }

        public override bool OnStart()
        {
            RoleEnvironment.Changing += RoleEnvironmentChanging;
            // FromConfigurationSetting in Run looks the setting up through this publisher, so the
            // registration must happen before Run.
            CloudStorageAccount.SetConfigurationSettingPublisher(PublishConfigurationSetting);
            return base.OnStart();
        }

        public override void Run()
        {
            CloudStorageAccount storageAccount = CloudStorageAccount.FromConfigurationSetting("DataConnectionString");
            CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();
            CloudQueueClient queueClient = storageAccount.CreateCloudQueueClient();
            CloudQueue queue = queueClient.GetQueueReference("incoming");
            queue.CreateIfNotExist();

            CloudBlobContainer wallpapers = blobClient.GetContainerReference("wallpapers");
            wallpapers.CreateIfNotExist();
            CloudBlobContainer thumbnails = blobClient.GetContainerReference("thumbnails");
            thumbnails.CreateIfNotExist();

            var wallpaperPermissions = wallpapers.GetPermissions();
            wallpaperPermissions.PublicAccess = BlobContainerPublicAccessType.Container;
            wallpapers.SetPermissions(wallpaperPermissions);
            var thumbnailPermissions = thumbnails.GetPermissions();
            thumbnailPermissions.PublicAccess = BlobContainerPublicAccessType.Container;
            thumbnails.SetPermissions(thumbnailPermissions);

            while (true)
            {
                // The message stays hidden for one minute. If it is not deleted by then, it
                // becomes visible again and its DequeueCount rises.
                var message = queue.GetMessage(TimeSpan.FromMinutes(1));
                if (message != null)
                {
                    // Get the blobs
                    string fileName = message.AsString;
                    CloudBlob wallpaperBlob = wallpapers.GetBlobReference(fileName);
                    CloudBlob thumbnailBlob = thumbnails.GetBlobReference(fileName);

                    try
                    {
                        MemoryStream memoryStream = new MemoryStream();
                        wallpaperBlob.DownloadToStream(memoryStream);
                        // DownloadToStream leaves the position at the end, and Bitmap must read
                        // from the start.
                        memoryStream.Seek(0, SeekOrigin.Begin);

                        thumbnailBlob.Properties.ContentType = "image/jpeg";
                        // Clients and caches may keep the thumbnail for this many seconds.
                        thumbnailBlob.Properties.CacheControl = "public, max-age=31556926";
                        // Create thumbnail and write to Blob
                        thumbnailBlob.UploadFromStream(CreateThumbnail(memoryStream));
                    }
                    catch (Exception)
                    {
                        // Let the message come back, unless it failed five times
                        if (message.DequeueCount < 5)
                            continue;
                    }

                    // Remove message
                    queue.DeleteMessage(message);
                }
                else
                {
                    // An empty queue returns null, so the loop waits a second instead of polling
                    // without pause.
                    Thread.Sleep(1000);
                }
            }

            
        }

        /// <summary>
        /// Only configuration setting changes cancel; other kinds of change are applied without a
        /// restart.
        /// </summary>
        private void RoleEnvironmentChanging(object sender, RoleEnvironmentChangingEventArgs e)
        {
            // If a configuration setting is changing
            if (e.Changes.Any(change => change is RoleEnvironmentConfigurationSettingChange))
            {
                // Set e.Cancel to true to restart this role instance
                e.Cancel = true;
            }
        }

        #region PublishConfigurationSetting
        /// <summary>
        /// Pushes the current value once, then adds a Changed handler for this setting name. Each
        /// call adds another handler.
        /// </summary>
        private static void PublishConfigurationSetting(string configName, Func<string, bool> configSetter)
        {
            // Provide the configSetter with the initial value
            configSetter(RoleEnvironment.GetConfigurationSettingValue(configName));

            RoleEnvironment.Changed += (sender, arg) =>
            {
                // Handlers ignore changes to other settings, so each one reacts only to its own
                // configName.
                if (arg.Changes.OfType<RoleEnvironmentConfigurationSettingChange>()
    .Any((change) => (change.ConfigurationSettingName == configName)))
                {
                    // The corresponding configuration setting has changed, propagate the value
                    if (!configSetter(RoleEnvironment.GetConfigurationSettingValue(configName)))
                    {
                        // In this case, the change to the storage account credentials in the
                        // service configuration is significant enough that the role needs to be
                        // recycled in order to use the latest settings.
                        RoleEnvironment.RequestRecycle();
                    }
                }
            };
        }
        #endregion
    }
}
