// Stands in for the product's update location (the setting update.url, by default Premium.DownloadUrl):
// it serves one version as latest.json ({version, file, sha256}) and that file, under /updates/.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Belrivel.Stubs;

public sealed class UpdateStub
{
    public const string Path = "/updates/";

    private (string Latest, string FileName, byte[] File)? _served;

    /// <summary>Serves <paramref name="file"/> as <paramref name="version"/>. A test may announce another
    /// hash than the file's to stand for a damaged download.</summary>
    public void Serve(string version, string fileName, byte[] file, string? announcedSha256 = null)
    {
        var sha = announcedSha256 ?? Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
        var latest = new JsonObject { ["version"] = version, ["file"] = fileName, ["sha256"] = sha };
        _served = (latest.ToJsonString(), fileName, file);
    }

    /// <summary>The body for a GET under /updates/, or null for 404.</summary>
    public (byte[] Body, string Type)? Get(string name)
    {
        if (_served is not { } s) return null;
        if (name == "latest.json") return (System.Text.Encoding.UTF8.GetBytes(s.Latest), "application/json");
        return name == s.FileName ? (s.File, "application/octet-stream") : null;
    }
}
