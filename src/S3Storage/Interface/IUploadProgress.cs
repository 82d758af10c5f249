namespace RalraTra.Web.S3Storage.Interface;

/// <summary>
/// Interface for tracking upload progress.
/// </summary>
public interface IUploadProgress
{
    /// <summary>
    /// Reports upload progress.
    /// </summary>
    /// <param name="bytesTransferred">Bytes transferred so far.</param>
    /// <param name="totalBytes">Total bytes to transfer.</param>
    void Report(long bytesTransferred, long? totalBytes);
}
