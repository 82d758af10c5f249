using Microsoft.AspNetCore.Http;
using RalraTra.Web.S3Storage.Models;

namespace RalraTra.Web.S3Storage.Interface;

/// <summary>
/// Interface for S3 cloud storage operations.
/// </summary>
public interface IS3StorageService
{
    /// <summary>
    /// Uploads a file to S3 storage.
    /// </summary>
    /// <param name="file">The file to upload.</param>
    /// <param name="folderName">The folder path within the bucket.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>The public URL of the uploaded file.</returns>
    Task<string> UploadFileAsync(IFormFile file, string folderName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a file to S3 storage with progress tracking.
    /// </summary>
    /// <param name="file">The file to upload.</param>
    /// <param name="folderName">The folder path within the bucket.</param>
    /// <param name="progress">Progress reporter, or null for none.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>The public URL of the uploaded file.</returns>
    Task<string> UploadFileAsync(IFormFile file, string folderName, IUploadProgress? progress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a file from S3 storage.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>A stream containing the file data.</returns>
    Task<Stream> OpenReadStreamAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a file from S3 storage.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    Task DeleteFileAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a file exists in S3 storage.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>True if the file exists, false otherwise.</returns>
    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies a file within S3 storage.
    /// </summary>
    /// <param name="sourceKey">The source S3 object key.</param>
    /// <param name="destinationKey">The destination S3 object key.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    Task CopyFileAsync(string sourceKey, string destinationKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the content type of a file.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>The content type of the file.</returns>
    Task<string> GetContentTypeAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the size of a file in bytes.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>The file size in bytes.</returns>
    Task<long> GetFileSizeAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets metadata of a file.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>Dictionary of metadata key-value pairs.</returns>
    Task<IDictionary<string, string>> GetMetadataAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates a pre-signed URL for secure temporary access to a file.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="expiresInMinutes">URL validity in minutes (default 30).</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>Pre-signed URL.</returns>
    Task<string> GetPreSignedUrlAsync(string key, int expiresInMinutes = 30, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates a pre-signed URL for uploading a file.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="expiresInMinutes">URL validity in minutes (default 30).</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>Pre-signed upload URL.</returns>
    Task<string> GetPreSignedUploadUrlAsync(string key, int expiresInMinutes = 30, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the public URL for a file in the bucket.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>Public URL.</returns>
    string GetPublicUrl(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists all files in a bucket or folder.
    /// </summary>
    /// <param name="prefix">Prefix to filter by folder.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>List of file key names.</returns>
    Task<IEnumerable<string>> ListFilesAsync(string? prefix, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists all files with detailed information in a bucket or folder.
    /// </summary>
    /// <param name="prefix">Prefix to filter by folder.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>List of S3ObjectInfo objects.</returns>
    Task<IEnumerable<S3ObjectInfo>> ListFilesDetailedAsync(string? prefix, CancellationToken cancellationToken = default);

    /// <summary>
    /// Initiates a multipart upload for large files.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>Upload ID for the multipart upload.</returns>
    Task<string> InitiateMultipartUploadAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a part in a multipart upload.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="uploadId">The upload ID from InitiateMultipartUploadAsync.</param>
    /// <param name="partNumber">Part number (1-indexed).</param>
    /// <param name="partStream">The part data stream.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>The part's ETag, for CompleteMultipartUploadAsync.</returns>
    Task<string> UploadPartAsync(string key, string uploadId, int partNumber, Stream partStream, CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes a multipart upload.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="uploadId">The upload ID.</param>
    /// <param name="partETags">List of ETags for each uploaded part in order.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    Task CompleteMultipartUploadAsync(string key, string uploadId, IEnumerable<string> partETags, CancellationToken cancellationToken = default);

    /// <summary>
    /// Aborts a multipart upload and cleans up uploaded parts.
    /// </summary>
    /// <param name="key">The S3 object key.</param>
    /// <param name="uploadId">The upload ID.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    Task AbortMultipartUploadAsync(string key, string uploadId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates the bucket if it doesn't exist.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    Task CreateBucketIfNotExistsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if the bucket exists and is accessible.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>True if bucket exists and is accessible.</returns>
    Task<bool> BucketExistsAsync(CancellationToken cancellationToken = default);
}
