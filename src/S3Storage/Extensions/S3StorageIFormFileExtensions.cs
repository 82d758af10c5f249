using Microsoft.AspNetCore.Http;
using RalraTra.Web.S3Storage.Interface;

namespace RalraTra.Web.S3Storage.Extensions;

/// <summary>
/// Extension methods for <see cref="IFormFileCollection"/> that integrate
/// file uploads with the S3 storage service.
/// </summary>
public static class S3StorageIFormFileExtensions
{
	/// <summary>
	/// Uploads the first file in the collection to S3 and returns its object key.
	/// </summary>
	/// <param name="files">Collection of form files to upload.</param>
	/// <param name="s3">The S3 storage service used for uploading.</param>
	/// <param name="storageFolder">Destination folder (prefix) in the bucket.</param>
	/// <param name="cancellationToken">Propagates notification that the operation should be canceled.</param>
	/// <returns>The S3 object key if a file is present; otherwise <c>null</c>.</returns>
	public static async Task<string?> SaveToS3StorageGetKey(
		this IFormFileCollection files,
		IS3StorageService s3,
		string storageFolder,
		CancellationToken cancellationToken = default)
	{
		string? objectKey = null;

		// Only the first file is uploaded and any others are ignored. An empty collection returns
		// null without calling S3.
		if (files.Count > 0)
		{
			objectKey = await s3.UploadFileAsync(files[0], storageFolder, cancellationToken);
		}

		return objectKey;
	}

	/// <summary>
	/// Uploads all files in the collection to S3 and returns their object keys.
	/// </summary>
	/// <param name="files">Collection of form files to upload.</param>
	/// <param name="s3">The S3 storage service used for uploading.</param>
	/// <param name="storageFolder">Destination folder (prefix) in the bucket.</param>
	/// <param name="cancellationToken">Propagates notification that the operation should be canceled.</param>
	/// <returns>A list of S3 object keys for successfully uploaded files; otherwise <c>null</c>.</returns>
	public static async Task<List<string>?> SaveToS3StorageGetKeys(
		this IFormFileCollection files,
		IS3StorageService s3,
		string storageFolder,
		CancellationToken cancellationToken = default)
	{
		List<string>? objectKeys = null;

		// An empty collection yields null rather than an empty list.
		if (files.Count > 0)
		{
			objectKeys = [];

			foreach (var file in files)
			{
				// Null entries are skipped, so the list can be shorter than the collection. Keys
				// follow upload order.
				if (file is not null)
				{
					// Uploads run one after another. If one throws, earlier objects stay in the
					// bucket and their keys are never returned.
					var objectKey = await s3.UploadFileAsync(file, storageFolder, cancellationToken);
					objectKeys.Add(objectKey);
				}
			}
		}

		return objectKeys;
	}

	/// <summary>
	/// Deletes a file from S3 given its object key.
	/// </summary>
	/// <param name="files">The collection the method extends; not used.</param>
	/// <param name="s3">The S3 storage service used for deletion.</param>
	/// <param name="objectKey">The S3 object key to delete.</param>
	/// <param name="cancellationToken">Propagates notification that the operation should be canceled.</param>
	public static async Task DeleteFileFromS3Storage(
		this IFormFileCollection files,
		IS3StorageService s3,
		string objectKey,
		CancellationToken cancellationToken = default)
	{
        // The collection is not consulted; only objectKey decides what is deleted.
        await s3.DeleteFileAsync(objectKey, cancellationToken);
	}
}
