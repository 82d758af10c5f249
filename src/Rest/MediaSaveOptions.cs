namespace RalraTra.Web.Rest;

/// <summary>
/// Represents configuration options for saving media files 
/// when processing REST API requests.
/// </summary>
public class MediaSaveOptions
{
	/// <summary>
	/// Gets or sets the file system folder path where media will be saved.
	/// </summary>
	public string? FolderPath { get; set; }

	/// <summary>
	/// Gets or sets the name of the property used to store the media file path.
	/// </summary>
	public string? PropertyName { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the entity 
	/// supports an image collection (e.g., multiple images).
	/// </summary>
	public bool HasImageCollection { get; set; } = false;
}
