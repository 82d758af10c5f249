/*
 * Starts the example app for tests and gives them short helpers for HTTP calls. CatalogApp puts
 * each app instance on its own temporary web root, applies any settings a test passes and adds the
 * test's extra services. The Api extensions send a request, parse any reply body as JSON into a
 * Reply, and build form and multipart bodies. Reply and Names read the "content" envelope the
 * app's JSON replies are wrapped in.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace RalraTra.Web.Tests;

/// <summary>The example app, with its own web root and any settings a test needs changed.</summary>
public class CatalogApp : WebApplicationFactory<Program>
{
    /// <summary>
    /// Each pair is applied with UseSetting, so a test can switch options such as S3 storage.
    /// </summary>
    public (string Key, string Value)[] Settings { get; init; } = [];

    /// <summary>Services a caller registers beside the example's, such as a where filter.</summary>
    public Action<IServiceCollection> TestServices { get; init; } = _ => { };

    /// <summary>
    /// Each instance gets a new temporary folder, so apps never share uploaded files.
    /// </summary>
    public string WebRoot { get; } = Directory.CreateTempSubdirectory("catalog-web-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseWebRoot(WebRoot);
        foreach (var (key, value) in Settings) builder.UseSetting(key, value);
        builder.ConfigureServices(TestServices);
    }

    /// <summary>
    /// Redirects are not followed, so a test sees the redirect status itself.
    /// </summary>
    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
}

/// <summary>
/// Body is the default JsonElement when the reply had no body, and reading Content then throws.
/// </summary>
public record Reply(HttpStatusCode Status, JsonElement Body)
{
    public JsonElement Content => Body.GetProperty("content");
    /// <summary>
    /// Gives the raw text of a property of the content, whether it is a string or a number such as
    /// an id.
    /// </summary>
    public string this[string property] => Content.GetProperty(property).ToString();
}

public static class Api
{
    /// <summary>
    /// The Guid in N format is 32 hex digits without hyphens.
    /// </summary>
    public static string Unique(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

    public static async Task<Reply> Send(this HttpClient client, HttpMethod method, string url, HttpContent body = null)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = body });
        var text = await response.Content.ReadAsStringAsync();
        // An empty body is kept as default instead of being parsed, since parsing empty text
        // throws.
        return new Reply(response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement);
    }

    public static Task<Reply> Get(this HttpClient client, string url) => client.Send(HttpMethod.Get, url);
    public static Task<Reply> Delete(this HttpClient client, string url) => client.Send(HttpMethod.Delete, url);
    /// <summary>
    /// Post and Put send their fields as a URL-encoded form.
    /// </summary>
    public static Task<Reply> Post(this HttpClient client, string url, params (string, string)[] fields) => client.Send(HttpMethod.Post, url, Form(fields));
    public static Task<Reply> Put(this HttpClient client, string url, params (string, string)[] fields) => client.Send(HttpMethod.Put, url, Form(fields));

    public static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    /// <summary>A multipart form with the fields and one file per name given.</summary>
    public static MultipartFormDataContent Multipart((string Key, string Value)[] fields, params string[] files)
    {
        var content = new MultipartFormDataContent();
        foreach (var (key, value) in fields) content.Add(new StringContent(value), key);
        // Each file part is named "file", and its bytes are the text "data of " followed by the
        // file name.
        foreach (var file in files) content.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("data of " + file)), "file", file);
        return content;
    }

    /// <summary>The names of the items of a list or paged answer.</summary>
    public static List<string> Names(this Reply reply)
    {
        // A list answer's content is the array itself; a paged answer keeps it under "items".
        var items = reply.Content.ValueKind == JsonValueKind.Array ? reply.Content : reply.Content.GetProperty("items");
        return items.EnumerateArray().Select(item => item.GetProperty("name").GetString()).ToList();
    }
}
