namespace RalraTra.Web.S3Storage.Models
{
	/// <summary>
	/// Represents metadata for an S3 object stored in the bucket.
	/// </summary>
	public class S3ObjectInfo
	{
		/// <summary>
		/// Gets or sets the object key (path) within the S3 bucket.
		/// </summary>
		public string Key { get; set; } = string.Empty;

		/// <summary>
		/// Gets or sets the size of the object in bytes.
		/// </summary>
		public long? Size { get; set; }

		/// <summary>
		/// Gets or sets the last modified timestamp of the object.
		/// </summary>
		public DateTime? LastModified { get; set; }

		/// <summary>
		/// Gets or sets the content type of the object.
		/// </summary>
		public string? ContentType { get; set; }
	}
}
