// Stand-in for the 1.x Azure storage client (Microsoft.WindowsAzure, Microsoft.WindowsAzure.StorageClient),
// which is not served: only the members that DataUtils.DownloadFile calls, handing on to Azure.Storage.Blobs.
using System;
using System.IO;
using System.Threading;
using Azure.Storage.Blobs;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        private string _connectionString;

        public static CloudStorageAccount Parse(string connectionString)
        {
            // The connection string is stored unchecked, so a malformed one fails only when
            // CreateCloudBlobClient builds the BlobServiceClient, unlike the storage library,
            // whose Parse throws at once.
            return new CloudStorageAccount { _connectionString = connectionString };
        }

        public CloudBlobClient CreateCloudBlobClient()
        {
            return new CloudBlobClient(new BlobServiceClient(_connectionString));
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudBlobClient
    {
        internal BlobServiceClient _service;

        internal CloudBlobClient(BlobServiceClient service)
        {
            _service = service;
        }
    }

    public class BlobRequestOptions
    {
        public TimeSpan? Timeout { get; set; }
    }

    public class CloudBlob
    {
        private BlobClient _blob;

        public CloudBlob(string blobUri, CloudBlobClient client)
        {
            BlobUriBuilder uri = new BlobUriBuilder(new Uri(blobUri));
            _blob = client._service.GetBlobContainerClient(uri.BlobContainerName).GetBlobClient(uri.BlobName);
        }

        public void DownloadToStream(Stream target, BlobRequestOptions options)
        {
            using (CancellationTokenSource cancel = new CancellationTokenSource(options?.Timeout ?? System.Threading.Timeout.InfiniteTimeSpan))
            {
                _blob.DownloadTo(target, cancel.Token);
            }
        }
    }
}
