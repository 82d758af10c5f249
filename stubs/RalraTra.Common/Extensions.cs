// Stand-in for the maker's package RalraTra.Common (RalraTra.Common.Extensions), which no registry
// serves: the user, permission, local media file and URI helpers that the base controllers call.
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;

namespace RalraTra.Common.Extensions;

public static class IdentityExtensions
{
    /// <summary>The ClaimTypes.NameIdentifier claim of the identity; null where there is none.</summary>
    public static string GetUserId(this IIdentity identity) =>
        (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;

    /// <summary>True when the user holds a "permission" claim of value "{resource}.{action}".</summary>
    public static bool HasPermission(this ClaimsPrincipal user, string resource, string action) =>
        user?.Identity?.IsAuthenticated == true && user.HasClaim("permission", $"{resource}.{action}");
}

public static class HttpRequestExtensions
{
    /// <summary>
    /// Turns a stored URI back into the path relative to the root: drops the request's own scheme
    /// and host, then a leading "/{virtualDirectoryName}" segment where a name is given.
    /// </summary>
    public static string CheckAndGetDynamicUri(this HttpRequest request, string uri, string virtualDirectoryName)
    {
        var origin = $"{request.Scheme}://{request.Host}";
        if (uri.StartsWith(origin, StringComparison.OrdinalIgnoreCase)) uri = uri[origin.Length..];

        var segment = "/" + virtualDirectoryName;
        if (!string.IsNullOrEmpty(virtualDirectoryName) && uri.StartsWith(segment, StringComparison.OrdinalIgnoreCase)
            && (uri.Length == segment.Length || uri[segment.Length] == '/'))
        {
            uri = uri[segment.Length..];
        }

        return uri;
    }
}

public static class FormFileCollectionExtensions
{
    /// <summary>Saves the first file under rootPath/folderPath; returns its URL path, or null for no file.</summary>
    public static string SaveFileGetServerPath(this IFormFileCollection files, string folderPath, string rootPath) =>
        files.Count == 0 ? null : Save(files[0], folderPath, rootPath, CancellationToken.None).GetAwaiter().GetResult();

    public static List<string> SaveFilesGetServerPaths(this IFormFileCollection files, string folderPath, string rootPath) =>
        files.Select(file => Save(file, folderPath, rootPath, CancellationToken.None).GetAwaiter().GetResult()).ToList();

    public static void DeleteFileFromServer(this IFormFileCollection files, string relativePath, string rootPath)
    {
        var fullPath = FullPath(relativePath, rootPath);
        if (File.Exists(fullPath)) File.Delete(fullPath);
    }

    public static async Task<string> SaveFileGetServerPathAsync(this IFormFileCollection files, string folderPath, string rootPath, CancellationToken cancellationToken = default) =>
        files.Count == 0 ? null : await Save(files[0], folderPath, rootPath, cancellationToken);

    public static async Task<List<string>> SaveFilesGetServerPathsAsync(this IFormFileCollection files, string folderPath, string rootPath, CancellationToken cancellationToken = default)
    {
        var paths = new List<string>();
        foreach (var file in files) paths.Add(await Save(file, folderPath, rootPath, cancellationToken));
        return paths;
    }

    public static Task DeleteFileFromServerAsync(this IFormFileCollection files, string relativePath, string rootPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        files.DeleteFileFromServer(relativePath, rootPath);
        return Task.CompletedTask;
    }

    private static async Task<string> Save(IFormFile file, string folderPath, string rootPath, CancellationToken cancellationToken)
    {
        var folder = folderPath.Trim('/', '\\');
        Directory.CreateDirectory(Path.Combine(rootPath, folder));

        var relativePath = $"/{folder}/{Guid.NewGuid():N}{Path.GetExtension(file.FileName)}";
        await using var target = File.Create(FullPath(relativePath, rootPath));
        await file.CopyToAsync(target, cancellationToken);

        return relativePath;
    }

    private static string FullPath(string relativePath, string rootPath) =>
        Path.Combine(rootPath, relativePath.TrimStart('/', '\\'));
}
