/*
 * Drives the MVC ProductsController through form posts and rendered HTML. One test walks a product
 * through create, edit and delete as the default signed-in user. The other starts apps whose
 * SignIn settings grant only the view permission or sign in no user at all.
 */
using System.Net;
using static RalraTra.Web.Tests.Api;

namespace RalraTra.Web.Tests;

/// <summary>The MVC base class, through the example's ProductsController and its views.</summary>
public class MvcFamilyTests(CatalogApp app) : IClassFixture<CatalogApp>
{
    [Fact]
    public async Task Mvc_lists_pages_shows_forms_creates_updates_and_deletes()
    {
        var client = app.Client();
        var name = Unique("mvc");

        // A successful post redirects, and the next list page shows the outcome message.
        var created = await client.PostAsync("/Products/CreateOrUpdate", Form(("Name", name), ("Price", "3")));
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        var list = await client.GetStringAsync("/Products");
        Assert.Contains("Successfully Created", list);
        // Finds the new row's id from its edit link. For <a
        // href="/Products/CreateOrUpdate/42">name</a>, the part after the split starts 42">name<,
        // cutting at the first quote leaves 42, and Single insists on exactly one such link.
        var id = list.Split("/Products/CreateOrUpdate/").Select(part => part.Split('"')[0]).Single(part => list.Contains($"{part}\">{name}<"));

        Assert.Contains($"value=\"{name}\"", await client.GetStringAsync($"/Products/CreateOrUpdate/{id}"));
        Assert.Contains("New product", await client.GetStringAsync("/Products/CreateOrUpdate"));
        var page = await client.GetStringAsync("/Paged?limit=1000");
        Assert.Contains("<h1>Products 1-", page);
        Assert.Contains(name, page);

        var updated = await client.PostAsync($"/Products/CreateOrUpdate/{id}", Form(("Id", id), ("Name", name + "-2"), ("Price", "4")));
        Assert.Equal(HttpStatusCode.Redirect, updated.StatusCode);
        list = await client.GetStringAsync("/Products");
        Assert.Contains("Successfully Updated", list);
        Assert.Contains(name + "-2", list);
        var stored = await client.Get($"api/v2/products/{id}");
        Assert.Equal(("catalog-admin", "catalog-admin"), (stored["createdBy"], stored["updatedBy"]));
        // Posting an edit for an id with no row answers 404 instead of creating a row.
        var unknown = await client.PostAsync("/Products/CreateOrUpdate/no-such-id", Form(("Id", "no-such-id"), ("Name", name), ("Price", "1")));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/Products/Delete/{id}", null)).StatusCode);
        Assert.DoesNotContain(name, await client.GetStringAsync("/Products"));
    }

    [Fact]
    public async Task Mvc_refuses_a_user_without_the_permission()
    {
        using var viewer = new CatalogApp { Settings = [("SignIn:Permissions", "Product.view")] };
        var client = viewer.Client();

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Products")).StatusCode);
        // With only Product.view the list opens, but the form answers 401 whether or not an id is
        // given.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Products/CreateOrUpdate")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Products/CreateOrUpdate/any")).StatusCode);

        var name = Unique("refused");
        var create = await client.PostAsync("/Products/CreateOrUpdate", Form(("Name", name)));
        // A refused create is checked by the message in its body and by its name never reaching
        // the list.
        Assert.Contains("Unauthorized: You can not create this resource.", await create.Content.ReadAsStringAsync());
        Assert.DoesNotContain(name, await client.GetStringAsync("/Products"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/Products/Delete/any", null)).StatusCode);

        // An empty SignIn:UserId makes the sign-in handler return no result. The request stays
        // anonymous, and even the list answers 401.
        using var anonymous = new CatalogApp { Settings = [("SignIn:UserId", "")] };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.Client().GetAsync("/Products")).StatusCode);
    }
}
