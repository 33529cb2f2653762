// Stand-in for the old Azure SDK 1.x storage client: the called members, on Azure.Storage.Blobs and .Queues.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Queues;
using Azure.Storage.Queues.Models;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        private static Action<string, Func<string, bool>> publisher;
        private string connectionString;

        public static CloudStorageAccount Parse(string connectionString) => new CloudStorageAccount { connectionString = connectionString };

        public static void SetConfigurationSettingPublisher(Action<string, Func<string, bool>> configurationSettingPublisher) => publisher = configurationSettingPublisher;

        public static CloudStorageAccount FromConfigurationSetting(string settingName)
        {
            if (publisher == null)
                throw new InvalidOperationException("SetConfigurationSettingPublisher was not called.");
            CloudStorageAccount account = null;
            publisher(settingName, value => { account = Parse(value); return true; });
            return account;
        }

        public CloudBlobClient CreateCloudBlobClient() => new CloudBlobClient { Service = new BlobServiceClient(connectionString) };

        public CloudQueueClient CreateCloudQueueClient() => new CloudQueueClient { Service = new QueueServiceClient(connectionString) };
    }
}

namespace Microsoft.WindowsAzure.StorageClient.Protocol
{
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudBlobClient
    {
        internal BlobServiceClient Service;

        public CloudBlobContainer GetContainerReference(string containerAddress) => new CloudBlobContainer { Container = Service.GetBlobContainerClient(containerAddress) };
    }

    public class CloudBlobContainer
    {
        internal BlobContainerClient Container;

        public bool CreateIfNotExist() => Container.CreateIfNotExists() != null;

        /// <summary>
        /// Lists every blob flat, each as a CloudBlob, whereas the SDK 1.x ListBlobs lists one
        /// level with a "/" delimiter and yields directory items for deeper names.
        /// </summary>
        public IEnumerable<IListBlobItem> ListBlobs() => Container.GetBlobs().Select(item => GetBlobReference(item.Name));

        public CloudBlob GetBlobReference(string blobAddress) => new CloudBlob { Blob = Container.GetBlobClient(blobAddress) };

        public BlobContainerPermissions GetPermissions() => new BlobContainerPermissions { PublicAccess = (BlobContainerPublicAccessType)Container.GetAccessPolicy().Value.BlobPublicAccess };

        public void SetPermissions(BlobContainerPermissions permissions) => Container.SetAccessPolicy((PublicAccessType)permissions.PublicAccess);
    }

    // in the order of PublicAccessType
    public enum BlobContainerPublicAccessType
    {
        Off,
        Container,
        Blob
    }

    public class BlobContainerPermissions
    {
        public BlobContainerPublicAccessType PublicAccess { get; set; }
    }

    public interface IListBlobItem
    {
        Uri Uri { get; }
    }

    public class BlobProperties
    {
        public string ContentType { get; set; }
        public string CacheControl { get; set; }
    }

    public class CloudBlob : IListBlobItem
    {
        internal BlobClient Blob;
        /// <summary>
        /// Never filled from the service in this stub, unlike SDK 1.x, where FetchAttributes and
        /// downloads set it; here it is only read when uploading.
        /// </summary>
        public readonly BlobProperties Properties = new BlobProperties();

        public Uri Uri => Blob.Uri;

        public void DownloadToFile(string fileName) => Blob.DownloadTo(fileName);

        public void DownloadToStream(Stream target) => Blob.DownloadTo(target);

        public void UploadFromStream(Stream source)
        {
            var headers = new BlobHttpHeaders { ContentType = Properties.ContentType, CacheControl = Properties.CacheControl };
            Blob.Upload(source, new BlobUploadOptions { HttpHeaders = headers });
        }
    }

    public class CloudQueueClient
    {
        internal QueueServiceClient Service;

        public CloudQueue GetQueueReference(string queueAddress) => new CloudQueue { Queue = Service.GetQueueClient(queueAddress) };
    }

    public class CloudQueue
    {
        internal QueueClient Queue;

        public bool CreateIfNotExist() => Queue.CreateIfNotExists() != null;

        public CloudQueueMessage GetMessage(TimeSpan visibilityTimeout)
        {
            var message = Queue.ReceiveMessage(visibilityTimeout).Value;
            return message == null ? null : new CloudQueueMessage { Message = message };
        }

        public void DeleteMessage(CloudQueueMessage message) => Queue.DeleteMessage(message.Message.MessageId, message.Message.PopReceipt);
    }

    public class CloudQueueMessage
    {
        internal QueueMessage Message;

        public string AsString => Message.Body.ToString();

        public int DequeueCount => (int)Message.DequeueCount;
    }
}
