using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenleDor;

/// <summary>
/// Deserialized from the remote manifest. These defaults apply to members the JSON omits.
/// </summary>
internal sealed class UpdateManifest
{
    public int Schema { get; set; } = 1;
    public string Version { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string EntryPoint { get; set; } = "TorreRa.exe";
    public List<UpdateFile> Files { get; set; } = [];
    public List<string> Delete { get; set; } = [];
}

internal sealed class UpdateFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// The launcher clamps Percent to 0–100 before showing it.
/// </summary>
internal sealed record UpdateProgress(string Message, int Percent);
