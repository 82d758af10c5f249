/*
 * Wraps an Amazon S3 client so the rest of the application works with one configured bucket
 * through plain string keys. Each request that targets a bucket takes its name from GetBucket,
 * which throws when none is configured, and object keys pass through Normalize, so keys with or
 * without a leading slash reach the same object. Form-file uploads build their own unique key and
 * return it for later reads, deletes, metadata and URL calls. Multipart uploads need a fixed
 * order: InitiateMultipartUploadAsync yields an upload id, UploadPartAsync returns one ETag per
 * part, and CompleteMultipartUploadAsync or AbortMultipartUploadAsync ends the session with that
 * id.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Extensions;
using RalraTra.Web.S3Storage.Interface;
using RalraTra.Web.S3Storage.Models;
using System.Net;

namespace RalraTra.Web.S3Storage.Implementation
{
    /// <summary>
    /// S3-backed implementation of <see cref="IS3StorageService"/>.
    /// Provides high-level operations over Amazon S3 such as upload, download, delete,
    /// existence checks, metadata retrieval, listing, and multipart uploads.
    /// Configuration is supplied via <see cref="S3BucketOptions"/>.
    /// </summary>
    public class S3StorageService : IS3StorageService
    {
	    /// <summary>
	    /// Client shared by every operation; this class neither creates nor disposes it, so its
	    /// lifetime belongs to whoever supplied it.
	    /// </summary>
	    private readonly IAmazonS3 _s3Client;
        private readonly S3BucketOptions _config;

        public S3StorageService(IAmazonS3 s3Client, IOptions<S3BucketOptions> options)
        {
            _s3Client = s3Client;
            // Options are read once here, so the bucket and ServiceHost seen by every method are
            // the values present when this instance was built.
            _config = options.Value;
        }

        /// <inheritdoc />
        public Task<string> UploadFileAsync(IFormFile file, string folderName, CancellationToken cancellationToken = default)
        {
            // Both public overloads go through UploadInternalAsync; this one passes no progress
            // sink, so the raw file stream is sent.
            return UploadInternalAsync(file, folderName, null, cancellationToken);
        }

        /// <inheritdoc />
        public Task<string> UploadFileAsync(IFormFile file, string folderName, IUploadProgress? progress, CancellationToken cancellationToken = default)
        {
            return UploadInternalAsync(file, folderName, progress, cancellationToken);
        }

        /// <summary>
        /// Core upload implementation that supports optional progress reporting and streaming uploads to S3.
        /// </summary>
        /// <param name="file">The file to upload.</param>
        /// <param name="folderName">The destination folder (prefix) in which to store the file.</param>
        /// <param name="progress">Optional progress sink to receive byte counts and completion callback.</param>
        /// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
        /// <returns>The S3 object key (path) of the uploaded file.</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="file"/> is null.</exception>
        /// <exception cref="ArgumentException">Thrown when <paramref name="folderName"/> is null or whitespace.</exception>
        private async Task<string> UploadInternalAsync(IFormFile file, string folderName, IUploadProgress? progress, CancellationToken cancellationToken = default)
        {
            // Validation runs before any stream is opened or request sent, so a rejected argument
            // leaves nothing in S3.
            ArgumentNullException.ThrowIfNull(file);

            if (string.IsNullOrWhiteSpace(folderName))
            {
                throw new ArgumentException("Folder required");
            }

            // The GUID keeps uploads with the same file name from overwriting each other, and
            // trimming the folder's trailing slashes avoids a double slash: folder "avatars/" with
            // file "a.png" gives "avatars/<guid>_a.png".
            var key = $"{folderName.TrimEnd('/')}/{Guid.NewGuid()}_{file.FileName}";

            // await using disposes the form stream only after PutObjectAsync has finished reading
            // it, including when it is read through the progress wrapper.
            await using var fileStream = file.OpenReadStream();

            Stream stream = fileStream;

            if (progress != null)
            {
                // ProgressStream wraps the same underlying stream with file.Length as its total,
                // and S3 then reads through the wrapper instead of the raw stream.
                stream = new ProgressStream(fileStream, progress, file.Length);
            }

            var request = new PutObjectRequest
            {
                BucketName = GetBucket(),
                Key = Normalize(key),
                InputStream = stream,
                ContentType = file.ContentType
            };

            // Any S3 failure propagates as an exception, so a key is returned only after the put
            // succeeded.
            await _s3Client.PutObjectAsync(request, cancellationToken);

            // The returned key is not normalized: folder "/docs" yields "/docs/<guid>_x.pdf" while
            // the object is stored as "docs/<guid>_x.pdf", and passing the returned key back to
            // this class still reaches it because every key-based method normalizes.
            return key;
        }

        /// <inheritdoc />
        public async Task<Stream> OpenReadStreamAsync(string key, CancellationToken cancellationToken = default)
        {
            // The response is not disposed here; the caller owns the returned stream and should
            // dispose it so the underlying HTTP connection is released.
            var response = await _s3Client.GetObjectAsync(
	            new GetObjectRequest
	            {
		            BucketName = GetBucket(),
		            Key = Normalize(key)
	            },
	            cancellationToken);

            return response.ResponseStream;
        }

        /// <inheritdoc />
        public async Task DeleteFileAsync(string key, CancellationToken cancellationToken = default)
        {
            // S3 reports success when deleting a key that does not exist, so this call does not
            // tell whether anything was removed.
            await _s3Client.DeleteObjectAsync(
	            new DeleteObjectRequest
	            {
		            BucketName = GetBucket(),
		            Key = Normalize(key)
	            },
	            cancellationToken);
        }

        /// <inheritdoc />
        public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
        {
            // A metadata (HEAD) request checks for the object without downloading its body.
            try
            {
                await _s3Client.GetObjectMetadataAsync(
	                new GetObjectMetadataRequest
	                {
		                BucketName = GetBucket(),
		                Key = Normalize(key)
                	}, cancellationToken);

                return true;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Only a 404 maps to false; any other S3 error, such as access denied, propagates
                // to the caller.
                return false;
            }
        }

        /// <inheritdoc />
        public async Task CopyFileAsync(string sourceKey, string destinationKey, CancellationToken cancellationToken = default)
        {
            // Source and destination are both the configured bucket, so this copies within it,
            // with both keys normalized as elsewhere.
            await _s3Client.CopyObjectAsync(
	            new CopyObjectRequest
	            {
		            SourceBucket = GetBucket(),
		            SourceKey = Normalize(sourceKey),
		            DestinationBucket = GetBucket(),
		            DestinationKey = Normalize(destinationKey)
	            }, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<string?> GetContentTypeAsync(string key, CancellationToken cancellationToken = default)
        {
            // Unlike ExistsAsync, a missing object here surfaces as an AmazonS3Exception rather
            // than as null.
            var metadata = await _s3Client.GetObjectMetadataAsync(GetBucket(), Normalize(key), cancellationToken);

            return metadata.Headers.ContentType;
        }

        /// <inheritdoc />
        public async Task<long> GetFileSizeAsync(string key, CancellationToken cancellationToken = default)
        {
            var metadata = await _s3Client.GetObjectMetadataAsync(GetBucket(), Normalize(key), cancellationToken);

            // ContentLength is the stored object's size in bytes, taken from the same kind of HEAD
            // response.
            return metadata.ContentLength;
        }

        /// <inheritdoc />
        public async Task<IDictionary<string, string>> GetMetadataAsync(string key, CancellationToken cancellationToken = default)
        {
            var response = await _s3Client.GetObjectMetadataAsync(
	            new GetObjectMetadataRequest
	            {
		            BucketName = GetBucket(),
		            Key = Normalize(key)
	            },
	            cancellationToken);

            // Entries are copied into a new case-insensitive dictionary, so lookups ignore key
            // casing and changing the result does not touch the SDK response.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // A null metadata collection yields an empty dictionary instead of an exception.
            if (response.Metadata != null)
            {
                foreach (var existingKey in response.Metadata.Keys)
                {
                    result[existingKey] = response.Metadata[existingKey];
                }
            }

            return result;
        }

        /// <inheritdoc />
        public Task<string> GetPreSignedUrlAsync(string key, int expiresInMinutes = 30, CancellationToken cancellationToken = default)
        {
            // Expires is an absolute UTC instant: with the default of 30, a URL made now stops
            // working 30 minutes later.
            var request = new GetPreSignedUrlRequest
            {
                BucketName = GetBucket(),
                Key = Normalize(key),
                Expires = DateTime.UtcNow.AddMinutes(expiresInMinutes),
                Verb = HttpVerb.GET
            };

            // The SDK signs the URL locally without a network call, so the result is wrapped in an
            // already completed task.
            return Task.FromResult(_s3Client.GetPreSignedURL(request));
        }

        /// <inheritdoc />
        public Task<string> GetPreSignedUploadUrlAsync(string key, int expiresInMinutes = 30, CancellationToken cancellationToken = default)
        {
            // Same as the download URL but signed for PUT, letting a client send the object to
            // this key directly.
            var request = new GetPreSignedUrlRequest
            {
                BucketName = GetBucket(),
                Key = Normalize(key),
                Expires = DateTime.UtcNow.AddMinutes(expiresInMinutes),
                Verb = HttpVerb.PUT
            };

            return Task.FromResult(_s3Client.GetPreSignedURL(request));
        }

        /// <inheritdoc />
        public string GetPublicUrl(string key, CancellationToken cancellationToken = default)
        {
            // ServiceHost is needed only by this method; no other operation reads it.
            if (string.IsNullOrWhiteSpace(_config.ServiceHost))
            {
                throw new InvalidOperationException("ServiceHost not configured.");
            }

            // Trimming the host's trailing slashes and the key's leading slashes leaves one slash
            // between parts: bucket "media" and key "/a/b.png" give "<host>/media/a/b.png". No
            // signature is added, so the URL works only where the object is readable without
            // credentials.
            return $"{_config.ServiceHost.TrimEnd('/')}/{GetBucket()}/{Normalize(key)}";
        }

        /// <inheritdoc />
        public async Task<IEnumerable<string>> ListFilesAsync(string prefix, CancellationToken cancellationToken = default)
        {
            // The prefix is matched as a plain string against whole keys, so "img" also lists keys
            // under "img2/".
            var request = new ListObjectsV2Request
            {
                BucketName = GetBucket(),
                Prefix = prefix
            };
            var keys = new List<string>();
            ListObjectsV2Response response;

            // A page holds at most 1,000 objects; the continuation token leads to the next one.
            do
            {
                response = await _s3Client.ListObjectsV2Async(request, cancellationToken);
                keys.AddRange(response.S3Objects.Select(x => x.Key));
                // The same request object is reused, and setting its ContinuationToken from each
                // response makes the next call fetch the following page.
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated == true);

            // All pages are held in memory before returning, so a large prefix yields one large
            // list.
            return keys;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<S3ObjectInfo>> ListFilesDetailedAsync(string prefix, CancellationToken cancellationToken = default)
        {
            var request = new ListObjectsV2Request
            {
                BucketName = GetBucket(),
                Prefix = prefix
            };
            var objects = new List<S3ObjectInfo>();
            ListObjectsV2Response response;

            // A page holds at most 1,000 objects; the continuation token leads to the next one.
            do
            {
                response = await _s3Client.ListObjectsV2Async(request, cancellationToken);
                // ContentType stays null because list results carry no content type;
                // GetContentTypeAsync fetches it per key.
                objects.AddRange(response.S3Objects.Select(x => new S3ObjectInfo
                {
                    Key = x.Key,
                    Size = x.Size,
                    LastModified = x.LastModified
                }));
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated == true);

            return objects;
        }

        /// <inheritdoc />
        public async Task<string> InitiateMultipartUploadAsync(string key, CancellationToken cancellationToken = default)
        {
            // The returned upload id ties later part uploads, completion and abort to this
            // session, and the object appears only after completion.
            var response = await _s3Client.InitiateMultipartUploadAsync(
	            new InitiateMultipartUploadRequest
	            {
		            BucketName = GetBucket(),
		            Key = Normalize(key)
	            },
	            cancellationToken);

            return response.UploadId;
        }

        /// <inheritdoc />
        public async Task<string> UploadPartAsync(string key, string uploadId, int partNumber, Stream partStream, CancellationToken cancellationToken = default)
        {
            // The caller must keep each returned ETag, since completion needs them to assemble the
            // parts.
            var response = await _s3Client.UploadPartAsync(
	            new UploadPartRequest
	            {
		            BucketName = GetBucket(),
		            Key = Normalize(key),
		            UploadId = uploadId,
		            PartNumber = partNumber,
		            InputStream = partStream
	            },
	            cancellationToken);

            return response.ETag;
        }

        /// <inheritdoc />
        public async Task CompleteMultipartUploadAsync(string key, string uploadId, IEnumerable<string> partETags, CancellationToken cancellationToken = default)
        {
            // Part numbers come from list position, not from the numbers used in UploadPartAsync:
            // ETags ["e1","e2","e3"] become parts 1, 2 and 3, so the caller must pass them ordered
            // by part number, numbered from 1 without gaps.
            var request = new CompleteMultipartUploadRequest
            {
                BucketName = GetBucket(),
                Key = Normalize(key),
                UploadId = uploadId,
                PartETags = partETags
                    .Select((etag, i) => new PartETag(i + 1, etag))
                    .ToList()
            };

            await _s3Client.CompleteMultipartUploadAsync(request, cancellationToken);
        }

        /// <inheritdoc />
        public async Task AbortMultipartUploadAsync(string key, string uploadId, CancellationToken cancellationToken = default)
        {
            // Aborting discards the parts already uploaded under this id, and the id cannot be
            // used afterward.
            await _s3Client.AbortMultipartUploadAsync(
	            new AbortMultipartUploadRequest
	            {
		            BucketName = GetBucket(),
		            Key = Normalize(key),
		            UploadId = uploadId
	            },
	            cancellationToken);
        }

        /// <inheritdoc />
        public async Task CreateBucketIfNotExistsAsync(CancellationToken cancellationToken = default)
        {
            // Existence is decided by listing buckets, and a missing bucket is then created with
            // only its name, with no further settings passed.
            if (!await BucketExistsAsync(cancellationToken))
            {
                await _s3Client.PutBucketAsync(new PutBucketRequest
                {
                    BucketName = GetBucket()
                }, cancellationToken);
            }
        }

        /// <inheritdoc />
        public async Task<bool> BucketExistsAsync(CancellationToken cancellationToken = default)
        {
            // ListBuckets returns only buckets owned by the client's account, so a bucket that
            // exists under another account is reported as missing.
            var buckets = await _s3Client.ListBucketsAsync(cancellationToken);

            // GetBucket runs inside the predicate, so when no buckets are listed it is never
            // called and a missing configuration does not throw here.
            return buckets.Buckets.Any(b => b.BucketName == GetBucket());
        }

        /// <summary>
        /// Retrieves the bucket name from configuration or throws if not provided.
        /// </summary>
        private string GetBucket() => _config.Bucket ?? throw new InvalidOperationException("Bucket not configured.");
        
        /// <summary>
        /// Normalizes S3 keys by removing any leading forward slashes.
        /// </summary>
        /// <param name="key">The S3 object key.</param>
        /// <returns>Normalized key without leading slashes.</returns>
        private static string Normalize(string key) => key.TrimStart('/');
    }
}
