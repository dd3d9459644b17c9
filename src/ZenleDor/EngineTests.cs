/*
 * Runs a self-test of the launch settings, the settings folder and UpdateEngine inside a fresh
 * temp folder, serving the manifest and files from an in-memory HTTP handler. The steps share one
 * install and one Fake, so each step depends on the files and manifest left by the steps before
 * it, and several steps restore what they changed. Each check either throws, ending the run, or
 * adds a PASS line. The report reaches self-test.txt only when every check passes, and the temp
 * folder is deleted either way.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenleDor;

internal static class EngineTests
{
    internal static async Task Run()
    {
        // The "N" format gives 32 hex digits without dashes, so each run gets its own folder.
        var root = Path.Combine(Path.GetTempPath(), "reborn-launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var report = new List<string>();
        try
        {
            var launch = ClientLaunch.CreateStartInfo(root);
            // The environment variable must hold the same full executable path that
            // CreateStartInfo resolves.
            Assert(!launch.UseShellExecute && launch.WorkingDirectory == Path.GetFullPath(root) &&
                launch.Environment[ClientLaunch.AuthorizationVariable] == Path.GetFullPath(Path.Combine(root, "TorreRa.exe")),
                "launcher authorizes only its client process and preserves the working directory", report);
            using var fake = new Fake();
            fake.Add("TorreRa.exe", "executable");
            fake.Add("modules/test.lua", "first");
            using var http = new HttpClient(fake);
            var engine = new UpdateEngine(http, root, new Uri("https://updates.example/client-updates/manifest.json"));
            // No handler is attached, so progress reports are simply dropped.
            var progress = new Progress<UpdateProgress>();

            await engine.Update(progress, CancellationToken.None);
            Assert(File.ReadAllText(Path.Combine(root, "modules/test.lua")) == "first", "initial installation", report);
            Assert(Directory.Exists(Path.Combine(root, "shared-settings")) &&
                !Directory.EnumerateFileSystemEntries(Path.Combine(root, "shared-settings")).Any(),
                "first installation creates an empty hotkey directory", report);

            // This is a snapshot of the int counter; manifest requests do not increase it, so
            // equality afterward means no file was requested.
            var downloads = fake.Downloads;
            await engine.Update(progress, CancellationToken.None);
            Assert(downloads == fake.Downloads, "unchanged files are not downloaded", report);

            // A listed deletion that exists in the folder must be gone after the update.
            File.WriteAllText(Path.Combine(root, "modules/old.lua"), "obsolete");
            fake.Manifest.Delete.Add("modules/old.lua");
            await engine.Update(progress, CancellationToken.None);
            Assert(!File.Exists(Path.Combine(root, "modules/old.lua")), "manifest deletions are removed", report);

            var settingsDirectory = Path.Combine(root, "shared-settings");
            Directory.CreateDirectory(settingsDirectory);
            File.WriteAllText(Path.Combine(settingsDirectory, "clientoptions.json"), "personal");
            File.WriteAllText(Path.Combine(settingsDirectory, "clientoptions.json.backup"), "personal backup");
            // An existing ordinary folder is only confirmed, so the two files written just above
            // must survive.
            ClientSettings.EnsureDirectory(root);
            Assert(File.ReadAllText(Path.Combine(settingsDirectory, "clientoptions.json")) == "personal" &&
                File.ReadAllText(Path.Combine(settingsDirectory, "clientoptions.json.backup")) == "personal backup",
                "directory preparation preserves player settings and backup", report);

            // A plain file where the hotkey folder belongs is refused with its own message, in a
            // separate folder so the installed one stays for the checks below.
            var fileRoot = Path.Combine(root, "settings-file");
            Directory.CreateDirectory(fileRoot);
            File.WriteAllText(Path.Combine(fileRoot, "shared-settings"), "not a folder");
            var refused = false;
            // Only this exact message counts as a refusal; any other IOException message leaves
            // refused false and fails the check.
            try { ClientSettings.EnsureDirectory(fileRoot); } catch (IOException exception) { refused = exception.Message == "A pasta de hotkeys foi substituída por um arquivo."; }
            Assert(refused, "a file named shared-settings is refused", report);

            // Each path must make SafePath throw InvalidDataException; any other exception type
            // escapes the loop and ends the run.
            foreach (var path in new[] { "../escape", "shared-settings/clientoptions.json", "data/../init.lua", "data/saved.otmm", "CON", "modules/config.otml" })
            {
                var rejected = false;
                try { engine.SafePath(path); } catch (InvalidDataException) { rejected = true; }
                Assert(rejected, "reject " + path, report);
            }

            // The base URL moves to another host than the manifest's. The update must throw
            // before downloading and leave the installed "prior" content in place.
            fake.Manifest.BaseUrl = "https://elsewhere.example/client-updates/releases/test/files/";
            // The local file now differs from the manifest hash, so there is something to update,
            // and the check proves it stays "prior".
            File.WriteAllText(Path.Combine(root, "modules/test.lua"), "prior");
            refused = false;
            try { await engine.Update(progress, CancellationToken.None); } catch (InvalidDataException) { refused = true; }
            Assert(refused && File.ReadAllText(Path.Combine(root, "modules/test.lua")) == "prior", "base URL on another host is refused", report);
            // The original host is restored so the later steps can download again.
            fake.Manifest.BaseUrl = "https://updates.example/client-updates/releases/test/files/";

            // The manifest still carries the hash of "first", so the served "wrong" bytes fail
            // verification.
            fake.Files["modules/test.lua"] = System.Text.Encoding.UTF8.GetBytes("wrong");
            File.WriteAllText(Path.Combine(root, "modules/test.lua"), "prior");
            var failed = false;
            try { await engine.Update(progress, CancellationToken.None); } catch (InvalidDataException) { failed = true; }
            Assert(failed && File.ReadAllText(Path.Combine(root, "modules/test.lua")) == "prior", "hash failure preserves installed files", report);
            fake.Files["modules/test.lua"] = System.Text.Encoding.UTF8.GetBytes("first");

            // The local executable no longer matches the manifest hash of "executable", so this
            // update has work to install.
            File.WriteAllText(Path.Combine(root, "TorreRa.exe"), "old executable");
            // The hook throws only when called with 1, which makes the failure happen partway
            // through installation.
            engine.BeforeInstallForTest = i => { if (i == 1) throw new IOException("simulated installation failure"); };
            failed = false;
            try { await engine.Update(progress, CancellationToken.None); } catch (IOException) { failed = true; }
            Assert(failed && File.ReadAllText(Path.Combine(root, "TorreRa.exe")) == "old executable", "installation failure rolls back", report);
            engine.BeforeInstallForTest = null;

            // This is left set because it is the last update step.
            engine.EnsureClientClosed = () => throw new IOException("running client");
            failed = false;
            try { await engine.Update(progress, CancellationToken.None); } catch (IOException) { failed = true; }
            Assert(failed && File.ReadAllText(Path.Combine(root, "TorreRa.exe")) == "old executable", "running client prevents installation", report);
            Assert(File.ReadAllText(Path.Combine(settingsDirectory, "clientoptions.json")) == "personal",
                "personal preferences preserved during updates", report);

            // Reached only when every Assert has passed, since a failing Assert throws first.
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "self-test.txt"), report);
        }
        finally
        {
            // Runs on failure too, so a failed run leaves no temp folder and no report.
            Directory.Delete(root, recursive: true);
        }
    }

    private static void Assert(bool condition, string name, List<string> report)
    {
        // The exception carries the check name and leaves Run; Program's GetResult rethrows it
        // unwrapped.
        if (!condition) throw new Exception(name);
        report.Add("PASS " + name);
    }

    /// <summary>
    /// Fake is an in-memory server. A request whose path ends in manifest.json gets the current
    /// Manifest serialized on each call, so later edits take effect. Every other request counts as
    /// a download and is answered with the Files entry named by the text after "/files/"; an
    /// unknown name throws KeyNotFoundException.
    /// </summary>
    private sealed class Fake : HttpMessageHandler
    {
        internal int Downloads;
        internal UpdateManifest Manifest = new UpdateManifest { Version = "test", BaseUrl = "https://updates.example/client-updates/releases/test/files/" };
        internal Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var uri = request.RequestUri!;
            byte[] bytes;
            if (uri.AbsolutePath.EndsWith("manifest.json"))
                bytes = JsonSerializer.SerializeToUtf8Bytes(Manifest);
            else
            {
                Downloads++;
                bytes = Files[uri.AbsolutePath.Split("/files/")[1]];
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
        }
        /// <summary>
        /// Add keeps the served bytes and the manifest entry in step, with the size and the
        /// uppercase hex SHA-256 of the same bytes.
        /// </summary>
        internal void Add(string path, string value)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(value);
            Files[path] = bytes;
            Manifest.Files.Add(new UpdateFile { Path = path, Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
        }
    }
}
