/*
 * Checks the rules the controller families share by sending HTTP requests to the example app and
 * asserting on status codes and JSON replies. The tests cover paging defaults, hidden deleted
 * records, string-key lookups, a registered where filter and blank ids. A last test checks that
 * file paths stored for media are not deleted on update. Most tests share one app fixture, so
 * records persist between tests, and the names each test creates are made distinct with Unique so
 * searches match only its own rows.
 */
using System.Linq.Expressions;
using System.Net;
using Catalog;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using RalraTra.Common.Mapper;
using Net8 = RalraTra.Web.Rest.Controllers.Net8;
using static RalraTra.Web.Tests.Api;

namespace RalraTra.Web.Tests;

/// <summary>The rules that the controller families rest on: paging defaults, soft-delete filters, ids and media paths.</summary>
public class RulesTests(CatalogApp app) : IClassFixture<CatalogApp>
{
    /// <summary>
    /// One client for the class, built on the shared fixture, so every test here talks to the same
    /// running app and database.
    /// </summary>
    private readonly HttpClient _client = app.Client();

    /// <summary>
    /// Each case is a paged route of a different family; all must apply the same defaults.
    /// </summary>
    [Theory]
    [InlineData("api/crud/products/Paged")]
    [InlineData("api/net6/products/Paged")]
    [InlineData("api/v2/products/Paged")]
    public async Task Paging_fills_only_the_values_left_out_from_the_defaults(string url)
    {
        // No query string, so both values come from the defaults: offset 0 and limit 10.
        var defaults = (await _client.Get(url)).Content;
        Assert.Equal((0, 10), (defaults.GetProperty("offset").GetInt32(), defaults.GetProperty("limit").GetInt32()));

        // Both values are given, and limit 0 must be kept as given rather than replaced by the
        // default 10.
        var explicitValues = (await _client.Get(url + "?offset=3&limit=0")).Content;
        Assert.Equal((3, 0), (explicitValues.GetProperty("offset").GetInt32(), explicitValues.GetProperty("limit").GetInt32()));
        Assert.Equal(0, explicitValues.GetProperty("itemsCount").GetInt32());
    }

    [Fact]
    public async Task Soft_deleted_records_are_left_out_of_pages_and_id_lookups()
    {
        // A unique name lets the later searches match only the two records created here.
        var name = Unique("hidden");
        var product = (await _client.Post("api/crud/products", ("Name", name)))["id"];
        var supplier = (await _client.Post("api/keyed/suppliers", ("Name", name)))["id"];
        // These are the plain delete routes, not the Purge ones, so the records are then expected
        // to be hidden rather than gone.
        await _client.Delete($"api/crud/products/{product}");
        await _client.Delete($"api/keyed/suppliers/{supplier}");

        // Each product family must hide the deleted record from both its paged search and its id
        // lookup.
        foreach (var family in new[] { "crud", "read", "net8" })
        {
            Assert.Empty((await _client.Get($"api/{family}/products/Paged?search=Name:{name}")).Names());
            Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/{family}/products/{product}")).Status);
        }
        Assert.Empty((await _client.Get($"api/net8-read/suppliers/Paged?search=Name:{name}")).Names());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/net8-read/suppliers/{supplier}")).Status);
    }

    /// <summary>
    /// A concrete controller over the generic Net8 read base, built by hand in the next test so
    /// that its Get is called directly with the id as a string.
    /// </summary>
    private class Net8ReadProducts(ModelUnitOfWork uow, IProjectionMapper<string, Product, ProductModel> mapper)
        : Net8.BaseReadOperationsControllerAsync<Product, ProductModel, CatalogContext, ModelUnitOfWork>(uow, mapper);

    [Fact]
    public async Task The_Net8_read_id_lookup_serves_a_string_key_too()
    {
        var id = (await _client.Post("api/crud/products", ("Name", Unique("string-key"))))["id"];
        // A second product means the lookup must pick the right row, not just return the only one.
        await _client.Post("api/crud/products", ("Name", Unique("string-key")));

        using var scope = app.Services.CreateScope();
        // Resolving inside a new scope lets scoped registrations resolve; the scope is disposed
        // when the test ends.
        var controller = new Net8ReadProducts(scope.ServiceProvider.GetRequiredService<ModelUnitOfWork>(), new ProductMapper());
        var found = Assert.IsType<OkObjectResult>(await controller.Get(id));
        Assert.Equal(id, Assert.IsType<ProductModel>(found.Value).Id);
    }

    [Fact]
    public async Task A_where_filter_holds_for_the_id_lookup_too()
    {
        // A separate app with an extra singleton filter that hides suppliers whose name starts
        // with "hidden"; it is disposed at the end of the test.
        using var filtered = new CatalogApp { TestServices = services => services.AddSingleton<Expression<Func<Supplier, bool>>>(s => !s.Name.StartsWith("hidden")) };
        var client = filtered.Client();
        var hidden = (await client.Post("api/keyed/suppliers", ("Name", Unique("hidden"))))["id"];
        var shown = (await client.Post("api/keyed/suppliers", ("Name", Unique("shown"))))["id"];

        // Both keyed families must answer 404 for the filtered record and 200 for the other, so
        // the filter also applies to lookups by id and not only to pages.
        foreach (var family in new[] { "keyed", "keyed-read" })
        {
            Assert.Equal(HttpStatusCode.NotFound, (await client.Get($"api/{family}/suppliers/{hidden}")).Status);
            Assert.Equal(HttpStatusCode.OK, (await client.Get($"api/{family}/suppliers/{shown}")).Status);
        }
    }

    /// <summary>
    /// Each case gives a method, a route with a blank id (%20 decodes to a single space) or a
    /// default Guid, and the status that family is expected to answer: 400 for some, 404 for
    /// others.
    /// </summary>
    [Theory]
    [InlineData("GET", "api/crud/products/%20", 400)]
    [InlineData("GET", "api/read/products/%20", 400)]
    [InlineData("GET", "api/net8/products/%20", 400)]
    [InlineData("GET", "api/net8-read/suppliers/%20", 400)]
    [InlineData("GET", "api/keyed/suppliers/00000000-0000-0000-0000-000000000000", 400)]
    [InlineData("GET", "api/keyed-read/suppliers/00000000-0000-0000-0000-000000000000", 400)]
    [InlineData("GET", "api/net6/products/%20", 404)]
    [InlineData("GET", "api/v2/products/%20", 404)]
    [InlineData("DELETE", "api/crud/products/%20", 404)]
    [InlineData("DELETE", "api/write/products/%20/Purge", 404)]
    [InlineData("DELETE", "api/net8/products/%20", 404)]
    [InlineData("DELETE", "api/net8-write/products/%20/Purge", 404)]
    [InlineData("DELETE", "api/keyed/suppliers/00000000-0000-0000-0000-000000000000/Purge", 404)]
    [InlineData("DELETE", "api/net8-keyed/suppliers/00000000-0000-0000-0000-000000000000", 404)]
    [InlineData("DELETE", "api/net6/products/%20", 404)]
    [InlineData("DELETE", "api/v2/products/%20", 404)]
    [InlineData("POST", "Products/Delete/%20", 400)]
    public async Task An_empty_or_default_id_is_refused(string method, string url, int status)
    {
        // The raw client is used and only the status is read, so a reply body that is not JSON is
        // never parsed.
        Assert.Equal((HttpStatusCode)status, (await _client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url))).StatusCode);
    }

    [Fact]
    public async Task A_stored_path_outside_the_media_area_is_not_deleted_on_update()
    {
        // S3 is switched off, so uploads are written under this app's own web root and can be
        // checked on disk.
        using var local = new CatalogApp { Settings = [("AppSettings:S3Storage:IsEnabled", "false")] };
        var client = local.Client();
        // A file in the parent of the web root, outside it entirely.
        var outsideRoot = Path.Combine(Path.GetDirectoryName(local.WebRoot)!, Unique("outside") + ".txt");
        // A file inside the web root but in a folder outside the media area.
        var outsideFolder = Path.Combine(local.WebRoot, "other", "kept.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(outsideFolder)!);
        File.WriteAllText(outsideRoot, "keep");
        File.WriteAllText(outsideFolder, "keep");

        // An update without a file stores the client's path as it is; the next one with a file finds it.
        var supplier = (await client.Post("api/keyed/suppliers", ("Name", Unique("paths"))))["id"];
        // The stored logo path climbs one level above the web root to the outside file.
        await client.Put("api/keyed/suppliers", ("Id", supplier), ("Name", "x"), ("LogoUrl", "/../" + Path.GetFileName(outsideRoot)));
        // This update carries a file, so the service replaces the stored logo and meets the path
        // stored above.
        var keyed = await client.Send(HttpMethod.Put, "api/keyed/suppliers", Multipart([("Id", supplier), ("Name", "x")], "logo.png"));
        var product = (await client.Post("api/write/products", ("Name", Unique("paths"))))["id"];
        await client.Put("api/write/products", ("Id", product), ("Name", "x"), ("ImageUrl", "/other/kept.txt"));
        var write = await client.Send(HttpMethod.Put, "api/write/products", Multipart([("Id", product), ("Name", "x")], "image.png"));

        // The new uploads exist, so both updates with a file went through.
        Assert.True(File.Exists(local.WebRoot + keyed["logoUrl"]));
        Assert.True(File.Exists(local.WebRoot + write["imageUrl"]));
        // Neither outside file was deleted when the stored paths were replaced.
        Assert.True(File.Exists(outsideRoot));
        Assert.True(File.Exists(outsideFolder));
    }
}
