// Stand-in for the maker's package RalraTra.Common (RalraTra.Common.AppConfigurations), which no
// registry serves: the settings types that the library and its callers bind from configuration.
namespace RalraTra.Common.AppConfigurations;

public class AppSettings
{
    public VirtualDirectorySettings VirtualDirectory { get; set; }
    public S3BucketOptions S3Storage { get; set; }
}

public class VirtualDirectorySettings
{
    public bool IsEnabled { get; set; }
    public string Name { get; set; }
}

public class S3BucketOptions
{
    public string AccessKey { get; set; }
    public string SecretKey { get; set; }
    public string ServiceHost { get; set; }
    public string Region { get; set; }
    public string Bucket { get; set; }
    public bool IsEnabled { get; set; }
}
