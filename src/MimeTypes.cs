using Microsoft.AspNetCore.StaticFiles;

namespace App;

internal static class MimeTypes {
    private static readonly FileExtensionContentTypeProvider types = new();

    /// <summary>
    /// The content type for the file name, or application/octet-stream where it has none.
    /// </summary>
    internal static string GetContentType(string path) => types.TryGetContentType(path, out var type) ? type : "application/octet-stream";
}
