/*
 * Checks the API filters in two ways: through HTTP calls to the shared CatalogApp, whose response
 * bodies carry the envelope fields, and by calling ApiExceptionFilter and ApiResponseFilter
 * directly on contexts built by hand. The last test starts a second app in the Production
 * environment and compares its error bodies with those of the default app, which shows exception
 * detail.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using RalraTra.Web.Rest.Filters;
using RalraTra.Web.Rest.Responses;
using static RalraTra.Web.Tests.Api;

namespace RalraTra.Web.Tests;

/// <summary>The response envelopes of ApiResponseFilter and the answers of ApiExceptionFilter.</summary>
public class FilterTests(CatalogApp app) : IClassFixture<CatalogApp>
{
    [Fact]
    public async Task Results_are_wrapped_in_success_created_and_error_envelopes()
    {
        var client = app.Client();
        var created = await client.Post("api/crud/products", ("Name", Unique("envelope")));
        Assert.Equal(201, created.Body.GetProperty("statusCode").GetInt32());
        Assert.True(created.Body.TryGetProperty("timeStamp", out _));

        var read = await client.Get($"api/crud/products/{created["id"]}");
        Assert.Equal(200, read.Body.GetProperty("statusCode").GetInt32());
        Assert.Equal(created["name"], read["name"]);

        // An id with no row gives 404 both as the HTTP status and inside the envelope. The
        // envelope's errors then holds the requested id as a plain string rather than an object.
        var missing = await client.Get("api/crud/products/no-such-id");
        Assert.Equal(HttpStatusCode.NotFound, missing.Status);
        Assert.Equal(404, missing.Body.GetProperty("statusCode").GetInt32());
        Assert.Equal("no-such-id", missing.Body.GetProperty("errors").GetString());
    }

    [Fact]
    public void Known_exceptions_keep_their_message_and_status()
    {
        var filter = new ApiExceptionFilter(app.Services.GetRequiredService<IWebHostEnvironment>(), NullLogger<ApiExceptionFilter>.Instance);
        ObjectResult Answer(Exception exception)
        {
            // Each call gets a fresh context with an empty filter list, so the result seen is the
            // one OnException set for that exception alone.
            var context = new ExceptionContext(new ActionContext(new DefaultHttpContext(), new RouteData(), new ActionDescriptor()), []) { Exception = exception };
            filter.OnException(context);
            return Assert.IsAssignableFrom<ObjectResult>(context.Result);
        }

        var unauthorized = Answer(new UnauthorizedAccessException("no entry"));
        Assert.Equal(401, unauthorized.StatusCode);
        Assert.Equal("no entry", Assert.IsType<ApiExceptionResponse>(unauthorized.Value).Message);
        // An HttpRequestException or BadHttpRequestException takes the status it carries, here 503
        // and 413. An HttpRequestException built without a status falls back to 500, while
        // UnauthorizedAccessException above maps to 401 and keeps its message.
        Assert.Equal(503, Answer(new HttpRequestException("down", null, HttpStatusCode.ServiceUnavailable)).StatusCode);
        Assert.Equal(413, Answer(new BadHttpRequestException("too big", 413)).StatusCode);
        Assert.Equal(500, Answer(new HttpRequestException("refused")).StatusCode);
    }

    [Fact]
    public async Task Files_and_redirects_pass_the_response_filter_as_they_are()
    {
        // Both results must leave the filter untouched: Assert.Same requires the very same object,
        // not an envelope wrapped around it.
        var filter = new ApiResponseFilter(NullLogger<ApiResponseFilter>.Instance);
        foreach (var result in new IActionResult[] { new FileContentResult([1, 2], "image/png"), new RedirectResult("/elsewhere") })
        {
            var context = new ResultExecutingContext(new ActionContext(new DefaultHttpContext(), new RouteData(), new ActionDescriptor()), [], result, null);
            await filter.OnResultExecutionAsync(context, () => Task.FromResult<ResultExecutedContext>(null));
            Assert.Same(result, context.Result);
        }
    }

    [Fact]
    public async Task An_unclassified_exception_shows_its_detail_outside_production_only()
    {
        // Updating an id that no row has makes EF Core's SaveChangesAsync match no row and throw.
        // The default, non-production app answers this as a 500 with the exception's message,
        // ApiException as the reported type and a stack trace.
        var development = await app.Client().Put("api/crud/products", ("Id", Unique("missing")), ("Name", "x"));
        Assert.Equal(HttpStatusCode.InternalServerError, development.Status);
        Assert.StartsWith("Attempted to update or delete an entity", development.Body.GetProperty("message").GetString());
        Assert.Equal(typeof(ApiException).FullName, development.Body.GetProperty("exceptionType").GetString());
        Assert.Contains("SaveChangesAsync", development.Body.GetProperty("stackTrace").GetString());

        // A second app in the Production environment, disposed at the end, answers the same
        // failure with a fixed message and no stack trace.
        using var production = new CatalogApp { Settings = [("environment", "Production")] };
        var generic = await production.Client().Put("api/crud/products", ("Id", Unique("missing")), ("Name", "x"));
        Assert.Equal(HttpStatusCode.InternalServerError, generic.Status);
        Assert.Equal("Please report this issue to our dev team", generic.Body.GetProperty("message").GetString());
        Assert.False(generic.Body.TryGetProperty("stackTrace", out _));

        // The net8-write route answers its failure inside the envelope's errors object rather than
        // as the whole body, and it hides the detail in production too.
        var handled = (await production.Client().Put("api/net8-write/products", ("Name", "x"))).Body.GetProperty("errors");
        Assert.Equal(500, handled.GetProperty("statusCode").GetInt32());
        Assert.Equal("Please report this issue to our dev team", handled.GetProperty("message").GetString());
        Assert.False(handled.TryGetProperty("stackTrace", out _));
    }
}
