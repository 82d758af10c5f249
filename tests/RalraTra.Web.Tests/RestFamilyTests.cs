/*
 * Runs each REST base class through the example controller built on it, all against one CatalogApp
 * shared by the class, so every test's rows sit in one store. Names come from Unique so that a
 * Name search, which matches any name containing the text, finds only the rows a test made itself.
 * Reads after a soft delete answer 404, and purges are checked twice through AssertPurged. The
 * Net6 and V2 routes answer a delete with the id itself, and the others answer with the deleted
 * model.
 */
using System.Net;
using static RalraTra.Web.Tests.Api;

namespace RalraTra.Web.Tests;

/// <summary>One test per API base class, through the example's controller derived from it.</summary>
public class RestFamilyTests(CatalogApp app) : IClassFixture<CatalogApp>
{
    /// <summary>
    /// xUnit makes a new instance of this class per test, so each test gets its own client on the
    /// one shared app.
    /// </summary>
    private readonly HttpClient _client = app.Client();

    private async Task<string> Create(string url, string name)
    {
        var created = await _client.Post(url, ("Name", name), ("Price", "5"));
        Assert.Equal(HttpStatusCode.Created, created.Status);
        return created["id"];
    }

    private async Task AssertPurged(string url)
    {
        // The first purge must still find the row even though it was soft-deleted just before, and
        // it answers true. The second purge finds no row and answers false.
        Assert.True((await _client.Delete($"{url}/Purge")).Content.GetBoolean());
        Assert.False((await _client.Delete($"{url}/Purge")).Content.GetBoolean());
    }

    [Fact]
    public async Task Rest_crud_creates_reads_pages_updates_soft_deletes_and_purges()
    {
        var name = Unique("crud");
        // The create answers the model with its new id and audit fields, which the steps below
        // reuse.
        var created = await _client.Post("api/crud/products", ("Name", name), ("Price", "5"));
        Assert.Equal(HttpStatusCode.Created, created.Status);
        Assert.Equal("catalog-admin", created["createdBy"]);
        var id = created["id"];

        Assert.Equal(name, (await _client.Get($"api/crud/products/{id}"))["name"]);
        Assert.Contains(name, (await _client.Get("api/crud/products")).Names());
        // Exactly one name is expected, which holds only while no other row contains this unique
        // name.
        Assert.Equal([name], (await _client.Get($"api/crud/products/Paged?search=Name:{name}")).Names());

        var updated = await _client.Put("api/crud/products", ("Id", id), ("Name", name + "-2"), ("Price", "6"));
        Assert.Equal("catalog-admin", updated["updatedBy"]);
        Assert.Equal(name + "-2", (await _client.Get($"api/crud/products/{id}"))["name"]);

        Assert.Equal(name + "-2", (await _client.Delete($"api/crud/products/{id}"))["name"]);
        // After the soft delete the row leaves the list and its read answers 404, yet it can still
        // be purged.
        Assert.DoesNotContain(name + "-2", (await _client.Get("api/crud/products")).Names());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/crud/products/{id}")).Status);
        await AssertPurged($"api/crud/products/{id}");
    }

    [Fact]
    public async Task Rest_read_lists_reads_and_pages_sorted()
    {
        // Two rows that share one unique prefix let the paged search below match both of them.
        var prefix = Unique("read");
        var id = await Create("api/crud/products", prefix + "-a");
        await Create("api/crud/products", prefix + "-b");

        Assert.Contains(prefix + "-a", (await _client.Get("api/read/products")).Names());
        Assert.Equal(prefix + "-a", (await _client.Get($"api/read/products/{id}"))["name"]);
        // Both names contain the prefix, so the search matches two rows. Name desc puts -b first
        // and limit=1 keeps only that row, while totalItemsCount still counts both because the
        // count is taken before paging.
        var page = await _client.Get($"api/read/products/Paged?search=Name:{prefix}&orderBy=Name%20desc&limit=1");
        Assert.Equal([prefix + "-b"], page.Names());
        Assert.Equal(2, page.Content.GetProperty("totalItemsCount").GetInt32());
    }

    [Fact]
    public async Task Rest_write_creates_updates_soft_deletes_and_purges()
    {
        var name = Unique("write");
        var id = await Create("api/write/products", name);

        Assert.Equal(HttpStatusCode.OK, (await _client.Put("api/write/products", ("Id", id), ("Name", name + "-2"))).Status);
        // The change is read back through the read route, so both routes must reach one store.
        Assert.Equal(name + "-2", (await _client.Get($"api/read/products/{id}"))["name"]);

        Assert.Equal(HttpStatusCode.OK, (await _client.Delete($"api/write/products/{id}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/read/products/{id}")).Status);
        await AssertPurged($"api/write/products/{id}");
    }

    [Fact]
    public async Task Keyed_crud_serves_guid_keyed_suppliers()
    {
        var name = Unique("keyed");
        var id = await Create("api/keyed/suppliers", name);
        // Supplier ids are Guids, so the created id must parse as one.
        Assert.True(Guid.TryParse(id, out _));

        Assert.Equal(name, (await _client.Get($"api/keyed/suppliers/{id}"))["name"]);
        Assert.Contains(name, (await _client.Get("api/keyed/suppliers")).Names());
        Assert.Equal([name], (await _client.Get($"api/keyed/suppliers/Paged?search=Name:{name}")).Names());

        await _client.Put("api/keyed/suppliers", ("Id", id), ("Name", name + "-2"));
        Assert.Equal(name + "-2", (await _client.Get($"api/keyed/suppliers/{id}"))["name"]);

        Assert.Equal(HttpStatusCode.OK, (await _client.Delete($"api/keyed/suppliers/{id}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/keyed/suppliers/{id}")).Status);
        await AssertPurged($"api/keyed/suppliers/{id}");
    }

    [Fact]
    public async Task Keyed_read_lists_reads_and_pages_suppliers()
    {
        var name = Unique("keyed-read");
        var id = await Create("api/keyed/suppliers", name);

        Assert.Contains(name, (await _client.Get("api/keyed-read/suppliers")).Names());
        Assert.Equal(name, (await _client.Get($"api/keyed-read/suppliers/{id}"))["name"]);
        Assert.Equal([name], (await _client.Get($"api/keyed-read/suppliers/Paged?search=Name:{name}")).Names());
        // A well-formed but unknown Guid must give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/keyed-read/suppliers/{Guid.NewGuid()}")).Status);
    }

    [Fact]
    public async Task Net6_lists_reads_pages_creates_updates_and_soft_deletes_entities()
    {
        var name = Unique("net6");
        var created = await _client.Post("api/net6/products", ("Name", name), ("Price", "5"));
        Assert.Equal(HttpStatusCode.Created, created.Status);
        Assert.Equal("catalog-admin", created["createdBy"]);
        var id = created["id"];

        Assert.Equal(name, (await _client.Get($"api/net6/products/{id}"))["name"]);
        Assert.Contains(name, (await _client.Get("api/net6/products")).Names());
        // With no paging parameters, this route is expected to answer a limit of 10.
        Assert.Equal(10, (await _client.Get("api/net6/products/Paged")).Content.GetProperty("limit").GetInt32());

        Assert.Equal("catalog-admin", (await _client.Put("api/net6/products", ("Id", id), ("Name", name + "-2")))["updatedBy"]);
        Assert.Equal(name + "-2", (await _client.Get($"api/net6/products/{id}"))["name"]);

        // This route answers a delete with the deleted id as a plain string, not with the model.
        Assert.Equal(id, (await _client.Delete($"api/net6/products/{id}")).Content.GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/net6/products/{id}")).Status);
        Assert.DoesNotContain(name + "-2", (await _client.Get("api/net6/products")).Names());
    }

    [Fact]
    public async Task Net8_crud_answers_the_record_of_the_id_asked_for()
    {
        var name = Unique("net8");
        var id = await Create("api/net8/products", name);
        // The second record checks that each read answers the row of its own id. Because its name
        // contains the first name, the search below counts 2.
        var other = await Create("api/net8/products", name + "-other");

        Assert.Equal(name, (await _client.Get($"api/net8/products/{id}"))["name"]);
        Assert.Equal(name + "-other", (await _client.Get($"api/net8/products/{other}"))["name"]);
        Assert.Contains(name, (await _client.Get("api/net8/products")).Names());
        Assert.Equal(2, (await _client.Get($"api/net8/products/Paged?search=Name:{name}")).Content.GetProperty("totalItemsCount").GetInt32());

        Assert.Equal(name + "-2", (await _client.Put("api/net8/products", ("Id", id), ("Name", name + "-2")))["name"]);
        Assert.Equal(HttpStatusCode.OK, (await _client.Delete($"api/net8/products/{id}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/net8/products/{id}")).Status);
        await AssertPurged($"api/net8/products/{id}");
    }

    [Fact]
    public async Task Net8_read_answers_the_guid_keyed_record_of_the_id_asked_for()
    {
        var name = Unique("net8-read");
        // Suppliers are created through keyed and read through net8-read, so both routes must see
        // the same rows.
        var id = await Create("api/keyed/suppliers", name);
        var other = await Create("api/keyed/suppliers", name + "-other");

        Assert.Equal(name, (await _client.Get($"api/net8-read/suppliers/{id}"))["name"]);
        Assert.Equal(name + "-other", (await _client.Get($"api/net8-read/suppliers/{other}"))["name"]);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/net8-read/suppliers/{Guid.NewGuid()}")).Status);
        Assert.Contains(name, (await _client.Get("api/net8-read/suppliers")).Names());
        // orderBy=Name sorts ascending, so the shorter name comes before the name ending in
        // -other.
        Assert.Equal([name, name + "-other"], (await _client.Get($"api/net8-read/suppliers/Paged?search=Name:{name}&orderBy=Name")).Names());
    }

    [Fact]
    public async Task Net8_keyed_write_creates_updates_soft_deletes_and_purges()
    {
        var name = Unique("net8-keyed");
        var id = await Create("api/net8-keyed/suppliers", name);

        Assert.Equal(name + "-2", (await _client.Put("api/net8-keyed/suppliers", ("Id", id), ("Name", name + "-2")))["name"]);
        // Writes go through net8-keyed while reads use keyed-read, so both routes must reach the
        // same supplier rows.
        Assert.Equal(name + "-2", (await _client.Get($"api/keyed-read/suppliers/{id}"))["name"]);

        Assert.Equal(name + "-2", (await _client.Delete($"api/net8-keyed/suppliers/{id}"))["name"]);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/keyed-read/suppliers/{id}")).Status);
        await AssertPurged($"api/net8-keyed/suppliers/{id}");
    }

    [Fact]
    public async Task Net8_write_creates_updates_soft_deletes_purges_and_answers_a_failure_with_its_detail()
    {
        var name = Unique("net8-write");
        var id = await Create("api/net8-write/products", name);

        Assert.Equal("catalog-admin", (await _client.Put("api/net8-write/products", ("Id", id), ("Name", name + "-2")))["updatedBy"]);
        Assert.Equal(name + "-2", (await _client.Get($"api/read/products/{id}"))["name"]);
        Assert.Equal(HttpStatusCode.OK, (await _client.Delete($"api/net8-write/products/{id}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/read/products/{id}")).Status);
        await AssertPurged($"api/net8-write/products/{id}");

        // Updating an id that no row has fails in EF Core's SaveChangesAsync. This route answers
        // 500 with the message inside errors instead of at the top of the body.
        var failed = await _client.Put("api/net8-write/products", ("Id", Unique("missing")), ("Name", name));
        Assert.Equal(HttpStatusCode.InternalServerError, failed.Status);
        Assert.StartsWith("Attempted to update or delete an entity", failed.Body.GetProperty("errors").GetProperty("message").GetString());
    }

    [Fact]
    public async Task V2_lists_reads_pages_creates_updates_and_soft_deletes_entities()
    {
        var name = Unique("v2");
        var id = await Create("api/v2/products", name);

        Assert.Equal(name, (await _client.Get($"api/v2/products/{id}"))["name"]);
        Assert.Contains(name, (await _client.Get("api/v2/products")).Names());
        // With no paging parameters, this route is expected to answer offset 0.
        Assert.Equal(0, (await _client.Get("api/v2/products/Paged")).Content.GetProperty("offset").GetInt32());

        Assert.Equal(name + "-2", (await _client.Put("api/v2/products", ("Id", id), ("Name", name + "-2")))["name"]);
        Assert.Equal(name + "-2", (await _client.Get($"api/v2/products/{id}"))["name"]);

        // Like Net6, V2 answers a delete with the id as a plain string.
        Assert.Equal(id, (await _client.Delete($"api/v2/products/{id}")).Content.GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Get($"api/v2/products/{id}")).Status);
    }
}
