/*
 * Runs every public call of S3StorageService against the S3 endpoint configured in the example
 * app, using the app's registered IAmazonS3 client. Each test builds its own service through
 * Service, copying the configured host and choosing the bucket. The tests cover bucket creation,
 * upload with progress, reading, copying, object details and listing, listing past one page,
 * signed and public URLs, and multipart uploads. Folder, bucket and key names are made unique, so
 * runs do not see each other's objects.
 */
using System.Security.Cryptography;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RalraTra.Common.AppConfigurations;
using RalraTra.Web.S3Storage.Implementation;
using RalraTra.Web.S3Storage.Interface;

namespace RalraTra.Web.Tests;

/// <summary>Each public call of S3StorageService against the S3 stand-in, through the example's S3 client.</summary>
public class S3StorageServiceTests(CatalogApp app) : IClassFixture<CatalogApp>
{
    /// <summary>
    /// The app's configured options; only ServiceHost and Bucket are reused by Service.
    /// </summary>
    private readonly S3BucketOptions _options = app.Services.GetRequiredService<IOptions<S3BucketOptions>>().Value;

    private S3StorageService Service(string bucket) => new(app.Services.GetRequiredService<IAmazonS3>(),
        Options.Create(new S3BucketOptions { ServiceHost = _options.ServiceHost, Bucket = bucket }));

    /// <summary>
    /// Headers must be set before ContentType, because the FormFile ContentType setter writes into
    /// Headers.
    /// </summary>
    private static IFormFile File(string name, byte[] data) =>
        new FormFile(new MemoryStream(data), 0, data.Length, "file", name) { Headers = new HeaderDictionary(), ContentType = "text/plain" };

    /// <summary>
    /// Records each progress report in order, so a test can inspect the last one.
    /// </summary>
    private class Progress : IUploadProgress
    {
        public List<(long Bytes, long? Total)> Reports { get; } = [];
        public void Report(long bytesTransferred, long? totalBytes) => Reports.Add((bytesTransferred, totalBytes));
    }

    [Fact]
    public async Task Creates_a_missing_bucket_once()
    {
        // A fresh bucket name, so the bucket does not exist yet.
        var s3 = Service(Api.Unique("bucket"));
        Assert.False(await s3.BucketExistsAsync());
        await s3.CreateBucketIfNotExistsAsync();
        // A second call on an existing bucket must not throw.
        await s3.CreateBucketIfNotExistsAsync();
        Assert.True(await s3.BucketExistsAsync());
    }

    [Fact]
    public async Task Uploads_reads_copies_describes_lists_and_deletes_objects()
    {
        var s3 = Service(_options.Bucket);
        var folder = Api.Unique("docs");
        var text = Encoding.UTF8.GetBytes("hello");
        var key = await s3.UploadFileAsync(File("a.txt", text), folder);
        // The key is the folder, a 36-character Guid with hyphens, an underscore and the original
        // file name.
        Assert.Matches($"^{folder}/[0-9a-f-]{{36}}_a.txt$", key);

        var progress = new Progress();
        var large = RandomNumberGenerator.GetBytes(200_000);
        // A folder given with a trailing slash must still land in the same folder; the count of
        // three below depends on it.
        var largeKey = await s3.UploadFileAsync(File("b.bin", large), folder + "/", progress);
        // The last report covers the whole upload: 200000 bytes of 200000.
        Assert.Equal((large.Length, large.Length), progress.Reports[^1]);
        using (var read = new MemoryStream())
        {
            await (await s3.OpenReadStreamAsync(largeKey)).CopyToAsync(read);
            Assert.Equal(large, read.ToArray());
        }

        // The destination starts with a slash, yet the copy is found under the key without it.
        await s3.CopyFileAsync(key, $"/{folder}/copy.txt");
        Assert.True(await s3.ExistsAsync($"{folder}/copy.txt"));
        Assert.False(await s3.ExistsAsync($"{folder}/none.txt"));
        Assert.Equal("text/plain", await s3.GetContentTypeAsync(key));
        Assert.Equal(text.Length, await s3.GetFileSizeAsync(key));
        // Nothing was uploaded as user metadata, so none is returned.
        Assert.Empty(await s3.GetMetadataAsync(key));

        // Three objects: a.txt, b.bin and the copy.
        Assert.Equal(3, (await s3.ListFilesAsync(folder)).Count());
        Assert.Contains(await s3.ListFilesDetailedAsync(folder), info => info.Key == largeKey && info.Size == large.Length && info.LastModified != null);
        Assert.Empty(await s3.ListFilesAsync(Api.Unique("none")));
        Assert.Empty(await s3.ListFilesDetailedAsync(Api.Unique("none")));

        await s3.DeleteFileAsync(key);
        Assert.False(await s3.ExistsAsync(key));
    }

    [Fact]
    public async Task Lists_every_object_past_the_first_page_of_a_thousand()
    {
        var folder = Api.Unique("many");
        var client = app.Services.GetRequiredService<IAmazonS3>();
        // 1001 objects, one more than S3 returns in a single list response, are put in parallel
        // straight through the client.
        await Parallel.ForEachAsync(Enumerable.Range(0, 1001), async (i, cancellationToken) =>
            await client.PutObjectAsync(new PutObjectRequest { BucketName = _options.Bucket, Key = $"{folder}/{i}", ContentBody = "x" }, cancellationToken));

        var s3 = Service(_options.Bucket);
        // Distinct makes sure no key is counted twice when the pages are joined.
        Assert.Equal(1001, (await s3.ListFilesAsync(folder)).Distinct().Count());
        Assert.Equal(1001, (await s3.ListFilesDetailedAsync(folder)).Count());
    }

    [Fact]
    public async Task Signs_urls_for_reading_and_writing_and_forms_public_urls()
    {
        var s3 = Service(_options.Bucket);
        var key = await s3.UploadFileAsync(File("c.txt", Encoding.UTF8.GetBytes("signed")), "signed", CancellationToken.None);
        using var http = new HttpClient();

        // Pre-signed URLs come back as https; the stand-in answers http.
        var get = await s3.GetPreSignedUrlAsync(key);
        Assert.Equal("signed", await http.GetStringAsync(get.Replace("https://", "http://")));
        var put = await s3.GetPreSignedUploadUrlAsync("signed/put.txt", 5);
        (await http.PutAsync(put.Replace("https://", "http://"), new StringContent("put"))).EnsureSuccessStatusCode();
        Assert.True(await s3.ExistsAsync("signed/put.txt"));

        // The public URL joins host, bucket and key, with the key's leading slash dropped.
        Assert.Equal($"{_options.ServiceHost}/{_options.Bucket}/{key}", s3.GetPublicUrl("/" + key));
    }

    [Fact]
    public async Task Completes_and_aborts_multipart_uploads()
    {
        var s3 = Service(_options.Bucket);
        var key = Api.Unique("multi");
        // The first part is 5 MiB, the S3 minimum for any part but the last; the last part may be
        // smaller.
        var first = RandomNumberGenerator.GetBytes(5 * 1024 * 1024);
        var last = RandomNumberGenerator.GetBytes(1000);

        var upload = await s3.InitiateMultipartUploadAsync(key);
        var firstETag = await s3.UploadPartAsync(key, upload, 1, new MemoryStream(first));
        var lastETag = await s3.UploadPartAsync(key, upload, 2, new MemoryStream(last));
        await s3.CompleteMultipartUploadAsync(key, upload, [firstETag, lastETag]);
        // The completed object's size is the sum of both parts, 5242880 + 1000.
        Assert.Equal(first.Length + last.Length, await s3.GetFileSizeAsync(key));

        var aborted = await s3.InitiateMultipartUploadAsync(key + "-aborted");
        await s3.UploadPartAsync(key + "-aborted", aborted, 1, new MemoryStream(last));
        await s3.AbortMultipartUploadAsync(key + "-aborted", aborted);
        // An aborted upload leaves no object under its key.
        Assert.False(await s3.ExistsAsync(key + "-aborted"));
    }
}
