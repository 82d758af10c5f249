/*
 * Exercises file uploads sent as multipart forms on create and update. Uploads go to S3 in the
 * shared CatalogApp and to local folders in fresh apps whose settings turn S3 off. Each upload's
 * stored content is expected to read "data of" plus its file name, so reading a file back proves
 * which upload landed where. The two theories share CreateThenReplace and then check its three
 * paths in the store they target.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using RalraTra.Web.S3Storage.Interface;
using static RalraTra.Web.Tests.Api;

namespace RalraTra.Web.Tests;

/// <summary>Media uploads on create and update, into S3 and into the web root.</summary>
public class MediaTests(CatalogApp app) : IClassFixture<CatalogApp>
{
    /// <summary>The update names another record's file: only the record's own old file may go.</summary>
    private static async Task<(string Other, string Old, string New)> CreateThenReplace(HttpClient client, string url, string property)
    {
        var other = (await client.Send(HttpMethod.Post, url, Multipart([("Name", Unique("other"))], "other.png")))[property];
        var created = await client.Send(HttpMethod.Post, url, Multipart([("Name", Unique("media"))], "first.png"));
        Assert.Equal(HttpStatusCode.Created, created.Status);
        var id = created["id"];
        var old = created[property];

        // The update sends the other record's path as the property value and also uploads
        // second.png. The tests then expect the property to point at second.png's data, not at the
        // path that was sent.
        var updated = await client.Send(HttpMethod.Put, url, Multipart([("Id", id), ("Name", "replaced"), (property, other)], "second.png"));
        Assert.Equal(HttpStatusCode.OK, updated.Status);
        return (other, old, updated[property]);
    }

    [Theory]
    [InlineData("api/net8/products", "imageUrl")]
    [InlineData("api/net8-write/products", "imageUrl")]
    [InlineData("api/keyed/suppliers", "logoUrl")]
    [InlineData("api/net8-keyed/suppliers", "logoUrl")]
    public async Task Uploads_go_to_S3_and_an_update_deletes_the_old_object(string url, string property)
    {
        var (other, old, replacement) = await CreateThenReplace(app.Client(), url, property);

        using var scope = app.Services.CreateScope();
        var s3 = scope.ServiceProvider.GetRequiredService<IS3StorageService>();
        Assert.StartsWith("uploads/", replacement);
        Assert.True(await s3.ExistsAsync(replacement));
        Assert.False(await s3.ExistsAsync(old));
        Assert.True(await s3.ExistsAsync(other));
        using var reader = new StreamReader(await s3.OpenReadStreamAsync(replacement));
        Assert.Equal("data of second.png", await reader.ReadToEndAsync());
    }

    [Theory]
    [InlineData("api/write/products", "imageUrl")]
    [InlineData("api/net8/products", "imageUrl")]
    [InlineData("api/net8-write/products", "imageUrl")]
    [InlineData("api/keyed/suppliers", "logoUrl")]
    [InlineData("api/net8-keyed/suppliers", "logoUrl")]
    public async Task Uploads_go_to_the_web_root_when_S3_is_off_and_an_update_removes_the_old_file(string url, string property)
    {
        using var local = new CatalogApp { Settings = [("AppSettings:S3Storage:IsEnabled", "false")] };
        var (other, old, replacement) = await CreateThenReplace(local.Client(), url, property);

        // A local upload is renamed to /uploads/ plus 32 lowercase hex characters, keeping its
        // .png extension. The path is joined straight onto the web root, which is why it starts
        // with a slash.
        Assert.Matches("^/uploads/[0-9a-f]{32}\\.png$", replacement);
        Assert.Equal("data of second.png", File.ReadAllText(local.WebRoot + replacement));
        Assert.False(File.Exists(local.WebRoot + old));
        Assert.True(File.Exists(local.WebRoot + other));
        // The same path is also served over HTTP from the web root.
        Assert.Equal("data of second.png", await local.Client().GetStringAsync(replacement));
    }

    [Fact]
    public async Task A_virtual_directory_is_a_folder_beside_the_content_root()
    {
        var name = Unique("media");
        using var local = new CatalogApp { Settings = [("AppSettings:S3Storage:IsEnabled", "false"), ("AppSettings:VirtualDirectory:IsEnabled", "true"), ("AppSettings:VirtualDirectory:Name", name)] };
        // TrimEnd drops a trailing slash so that GetDirectoryName yields the content root's
        // parent. For example, /app/src/ becomes /app/src, its parent is /app, and the folder is
        // /app/<name>.
        var root = Path.Combine(Path.GetDirectoryName(local.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath.TrimEnd('/'))!, name);
        try
        {
            var created = await local.Client().Send(HttpMethod.Post, "api/write/products", Multipart([("Name", Unique("virtual"))], "v.png"));
            Assert.Equal("data of v.png", File.ReadAllText(root + created["imageUrl"]));
        }
        finally
        {
            // The folder lies outside the test's web root, so it is removed here even when an
            // assertion fails.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task An_image_collection_saves_every_file()
    {
        // Two files on one create become two entries of images in upload order, each keeping its
        // extension. Both are stored under the default fixture's web root.
        var created = await app.Client().Send(HttpMethod.Post, "api/crud/products", Multipart([("Name", Unique("gallery"))], "a.png", "b.jpg"));

        var images = created.Content.GetProperty("images").EnumerateArray().Select(image => image.GetString()).ToList();
        Assert.Equal(2, images.Count);
        Assert.EndsWith(".jpg", images[1]);
        Assert.All(images, image => Assert.True(File.Exists(app.WebRoot + image)));
    }
}
