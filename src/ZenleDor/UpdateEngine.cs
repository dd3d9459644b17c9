/*
 * Downloads a JSON manifest, checks it strictly, and brings the client folder in line with it.
 * SafePath is the single gate that turns every manifest path into an allowed absolute path inside
 * root, and Validate applies it to every entry before any file is touched. Update holds an
 * exclusive lock file while it works. It hashes local files to find stale ones, downloads those
 * into a fresh stage folder four at a time, then backs up and replaces the targets. If the replace
 * step fails, it rolls back what it changed. Progress is reported in bands: 0–15 verify, 15–85
 * download, 85–99 install, 100 done.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZenleDor;

internal sealed class UpdateManifest
{
    public int Schema { get; set; } = 1;
    public string Version { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    /// <summary>
    /// Validate requires this to be exactly "TorreRa.exe" and to appear among Files.
    /// </summary>
    public string EntryPoint { get; set; } = "TorreRa.exe";
    public List<UpdateFile> Files { get; set; } = [];
    /// <summary>
    /// Relative paths to remove. Validate requires them to be distinct from Files and from each
    /// other.
    /// </summary>
    public List<string> Delete { get; set; } = [];
}

internal sealed class UpdateFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Percent is on a 0–100 scale. The launcher clamps it and also reads the start of Message.
/// </summary>
internal sealed record UpdateProgress(string Message, int Percent);

internal sealed class UpdateEngine(HttpClient http, string root, Uri manifestUrl)
{
    /// <summary>
    /// Case-insensitive matching lets manifest keys such as "baseUrl" or "BaseUrl" bind to these
    /// properties.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The normalised full root is what the prefix checks in SafePath and CheckNoLinks compare
    /// against.
    /// </summary>
    private readonly string root = Path.GetFullPath(root);
    /// <summary>
    /// Called with the number of files already installed, just before each file move.
    /// </summary>
    internal Action<int>? BeforeInstallForTest;
    /// <summary>
    /// Called twice: before local files are scanned and again just before installation, after the
    /// downloads.
    /// </summary>
    internal Action? EnsureClientClosed;

    /// <summary>
    /// Turns a manifest-relative path into an absolute path under root, or throws
    /// InvalidDataException. Both separators are accepted. Segments that are empty, "." or "..",
    /// end in a space or dot, contain invalid characters, or are reserved device names are
    /// rejected.
    /// </summary>
    internal string SafePath(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains(':') || Path.IsPathRooted(relative)) throw new InvalidDataException("Caminho de atualização inválido.");
        var parts = relative.Replace('\\', '/').Split('/');
        if (parts.Any(p => p.Length == 0 || p == "." || p == ".." || p.EndsWith(' ') || p.EndsWith('.') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(p, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase))) throw new InvalidDataException("Caminho de atualização inválido.");
        var file = parts[^1];
        // Settings folders and client option files are never touched. Among the listed extensions,
        // only .otml files are allowed, and only when the original path starts with "data/":
        // "data/styles/a.otml" passes, "modules/a.otml" fails, and "data/x.log" fails on the next
        // check.
        if (parts.Any(p => p.Equals("settings", StringComparison.OrdinalIgnoreCase) || p.Equals("shared-settings", StringComparison.OrdinalIgnoreCase) || p.Equals("userdata", StringComparison.OrdinalIgnoreCase)) || file.Contains("clientoptions", StringComparison.OrdinalIgnoreCase) || (Regex.IsMatch(file, @"\.(otmm|otbm|log|backup|bak|part|otml)$", RegexOptions.IgnoreCase) && !relative.StartsWith("data/", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("A atualização não pode alterar configurações pessoais.");
        if (Regex.IsMatch(file, @"\.(otmm|otbm|log|backup|bak|part)$", RegexOptions.IgnoreCase)) throw new InvalidDataException("Arquivo pessoal ou temporário fora da atualização.");
        // Single-segment paths must be one of five fixed top-level files. Deeper paths must start
        // in data, modules or mods.
        if (parts.Length == 1)
        {
            if (!new[] { "TorreRa.exe", "TorreRa.ico", "init.lua", "config.ini", "LEIA-ME.txt" }.Contains(file, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Arquivo fora do pacote do cliente.");
        }
        else if (!new[] { "data", "modules", "mods" }.Contains(parts[0], StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Pasta fora do pacote do cliente.");
        var full = Path.GetFullPath(Path.Combine(root, string.Join(Path.DirectorySeparatorChar, parts)));
        // A separator is appended before the prefix test, so a sibling folder such as root + "2"
        // cannot pass as inside root.
        if (!full.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Caminho fora do cliente.");
        CheckNoLinks(full);
        return full;
    }

    private void CheckNoLinks(string full)
    {
        // Walks from the target up through its parent folders, stopping at root itself, and
        // rejects any existing entry that is a reparse point. GetDirectoryName returning null at a
        // drive root yields "", which ends the loop.
        for (var current = full; current.Length >= root.Length; current = Path.GetDirectoryName(current) ?? "")
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Uma pasta de atualização foi redirecionada.");
    }

    internal void Validate(UpdateManifest manifest)
    {
        // Caps the version length and the file and delete counts, and requires at least one file.
        if (manifest.Schema != 1 || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Version.Length > 64 || manifest.EntryPoint != "TorreRa.exe" || manifest.Files.Count > 50000 || manifest.Files.Count == 0 || manifest.Delete.Count > 50000) throw new InvalidDataException("Manifesto de atualização inválido.");
        // BaseUrl must be HTTPS on the same scheme, host and port as the manifest URL, under
        // /client-updates/releases/, with no query or fragment.
        if (!Uri.TryCreate(manifest.BaseUrl, UriKind.Absolute, out var baseUrl) || baseUrl.Scheme != Uri.UriSchemeHttps || !baseUrl.GetLeftPart(UriPartial.Authority).Equals(manifestUrl.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase) || !baseUrl.AbsolutePath.StartsWith("/client-updates/releases/", StringComparison.Ordinal) || baseUrl.Query.Length != 0 || baseUrl.Fragment.Length != 0) throw new InvalidDataException("Origem da atualização inválida.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in manifest.Files)
        {
            // Each size must be 0–2,000,000,000 bytes and each hash 64 hex digits.
            if (file.Size is < 0 or > 2_000_000_000L || !Regex.IsMatch(file.Sha256, "^[0-9a-fA-F]{64}$")) throw new InvalidDataException("Arquivo de atualização inválido.");
            // Duplicates are detected on the resolved full path, case-insensitively, so "Data/a"
            // and "data\a" collide.
            if (!paths.Add(SafePath(file.Path))) throw new InvalidDataException("Arquivo duplicado no manifesto.");
            // checked makes an overflowing sum throw instead of wrapping.
            total = checked(total + file.Size);
        }
        if (total > 5_000_000_000L || !paths.Contains(SafePath(manifest.EntryPoint))) throw new InvalidDataException("Pacote incompleto ou acima do limite.");
        // Delete entries go into the same set, so a delete that names a file to install, or
        // repeats another delete, is rejected.
        foreach (var relative in manifest.Delete) if (!paths.Add(SafePath(relative))) throw new InvalidDataException("Remoção conflitante no manifesto.");
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the file, read asynchronously with a 1 MiB buffer.
    /// </summary>
    internal static async Task<string> Hash(string path, CancellationToken cancel = default)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, cancel)).ToLowerInvariant();
    }

    internal async Task<string> Update(IProgress<UpdateProgress> progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(root);
        CheckNoLinks(root);
        ClientSettings.EnsureDirectory(root);
        var work = Path.Combine(root, ".reborn-updater");
        CheckNoLinks(work);
        Directory.CreateDirectory(work);
        // FileShare.None means a second concurrent update fails here with an IOException until
        // this stream is disposed at the end of the method.
        using var updateLock = new FileStream(Path.Combine(work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        progress.Report(new UpdateProgress("Verificando atualizações...", 0));
        string json;
        // The current Unix seconds are appended as a query so each manifest request has a distinct
        // URL.
        using (var response = await http.GetAsync(new Uri(manifestUrl.AbsoluteUri + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()), HttpCompletionOption.ResponseHeadersRead, cancel))
        {
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > 20_000_000) throw new InvalidDataException("Manifesto muito grande.");
            json = await response.Content.ReadAsStringAsync(cancel);
            // Checked again after reading, because the Content-Length header can be absent.
            if (json.Length > 20_000_000) throw new InvalidDataException("Manifesto muito grande.");
        }
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions) ?? throw new InvalidDataException("Manifesto vazio.");
        Validate(manifest);
        EnsureClientClosed?.Invoke();
        // Local hashing runs on the thread pool. A file is pending if it is missing, has the wrong
        // length, or has a different hash. Progress covers 0–15: 300 of 1000 files gives
        // 300*15/1000 = 4.
        var pending = await Task.Run(async () =>
        {
            var list = new List<UpdateFile>();
            var checkedFiles = 0;
            foreach (var file in manifest.Files)
            {
                cancel.ThrowIfCancellationRequested();
                var local = SafePath(file.Path);
                if (!File.Exists(local) || new FileInfo(local).Length != file.Size || !string.Equals(await Hash(local, cancel), file.Sha256, StringComparison.OrdinalIgnoreCase)) list.Add(file);
                if (++checkedFiles % 100 == 0) progress.Report(new($"Verificando arquivos... {checkedFiles:N0}/{manifest.Files.Count:N0}", checkedFiles * 15 / manifest.Files.Count));
            }
            return list;
        }, cancel);
        // Only deletes whose targets exist now are kept.
        var deletes = manifest.Delete.Select(SafePath).Where(File.Exists).ToList();
        var stage = Path.Combine(work, "stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            // Math.Max avoids dividing by zero when every pending file is empty. Download progress
            // maps into 15–85: 50 MB of 200 MB gives 15 + 50*70/200 = 32.
            long received = 0, total = Math.Max(1, pending.Sum(f => f.Size));
            await Parallel.ForEachAsync(pending, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancel }, async (file, token) =>
            {
                // Writes under the stage folder using the manifest path, which Validate has
                // already passed through SafePath.
                var target = Path.Combine(stage, file.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Each segment is URL-escaped, and the trailing slash on the base makes the
                // relative URI append to the release folder instead of replacing its last segment.
                var uri = new Uri(new Uri(manifest.BaseUrl.TrimEnd('/') + "/"), string.Join('/', file.Path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString)));
                using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength is long length && length != file.Size) throw new InvalidDataException("Download incompleto.");
                // CreateNew fails if the target already exists; the stage folder is new and paths
                // are unique, so each file is written once.
                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                using (var input = await response.Content.ReadAsStreamAsync(token))
                {
                    var buffer = new byte[81920];
                    long count = 0;
                    while (await input.ReadAsync(buffer, token) is > 0 and var read)
                    {
                        // Stops as soon as more bytes arrive than the manifest size, even without
                        // a Content-Length header.
                        if ((count += read) > file.Size) throw new InvalidDataException("Tamanho do download inválido.");
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        // Interlocked keeps the shared byte total correct across the four parallel
                        // downloads.
                        var now = Interlocked.Add(ref received, read);
                        progress.Report(new($"Baixando atualizações... {now / 1048576.0:N1} / {total / 1048576.0:N1} MB", 15 + (int)Math.Min(70, now * 70 / total)));
                    }
                }
                // A file is accepted only if both its final length and its hash match the
                // manifest.
                if (new FileInfo(target).Length != file.Size || !string.Equals(await Hash(target, token), file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A verificação do download falhou.");
            });
            cancel.ThrowIfCancellationRequested();
            EnsureClientClosed?.Invoke();
            var backup = Path.Combine(work, "backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
            // Maps each target to its backup copy, or to null when no file existed before, so
            // rollback knows whether to restore or delete.
            var backups = new Dictionary<string, string?>();
            var applied = new List<string>();
            try
            {
                // All backups are taken before anything is replaced. Delete paths cannot repeat
                // install paths, so Add does not hit a duplicate key.
                foreach (var local in pending.Select(f => SafePath(f.Path)).Concat(deletes))
                    if (File.Exists(local))
                    {
                        var copy = Path.Combine(backup, Path.GetRelativePath(root, local));
                        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                        File.Copy(local, copy);
                        backups.Add(local, copy);
                    }
                    else backups.Add(local, null);
                var installed = 0;
                foreach (var file in pending)
                {
                    BeforeInstallForTest?.Invoke(installed);
                    var local = SafePath(file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                    File.Move(Path.Combine(stage, file.Path.Replace('/', Path.DirectorySeparatorChar)), local, true);
                    applied.Add(local);
                    // Install progress maps into 85–99: the third of ten files gives 85 + 3*14/10
                    // = 89.
                    progress.Report(new("Instalando atualizações...", 85 + ++installed * 14 / Math.Max(1, pending.Count)));
                }
                foreach (var local in deletes)
                { File.Delete(local); applied.Add(local); }
            }
            catch
            {
                // Undoes the applied changes newest first, copying back each backup or deleting a
                // file that did not exist before, then rethrows.
                foreach (var local in applied.AsEnumerable().Reverse()) if (backups[local] is { } copy) File.Copy(copy, local, true); else File.Delete(local);
                throw;
            }
            // The version file is written only after every move and delete has succeeded.
            await File.WriteAllTextAsync(Path.Combine(work, "version.txt"), manifest.Version);
            progress.Report(new("Atualizações concluídas. Pronto para jogar!", 100));
            return manifest.Version;
        }
        finally
        {
            // The stage folder is removed on success, failure and cancellation alike.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }
}
