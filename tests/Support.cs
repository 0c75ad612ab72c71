using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Xunit;

// The tests share the settings file and the environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalsaVia.Tests;

static class Support
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "calsavia-tests-" + Environment.ProcessId);

    // Config and Manifest write under ApplicationData (XDG_CONFIG_HOME), JoinGame under MyDocuments
    // (HOME): both point into one temp folder for the whole run, never at the real ones.
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    public static string NewDir()
    {
        var d = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // An AC install with two IxvaZa cars and one other, two tracks, and the CSP files when asked.
    public static string AcInstall(bool csp)
    {
        var ac = NewDir();
        foreach (var car in new[] { "ixvaza_s13", "IxvaZa_ae86", "ks_other" })
            Write(ac, $"content/cars/{car}/data/car.ini", "[INFO]\nNAME=" + car);
        Directory.CreateDirectory(Path.Combine(ac, "content", "tracks", "imola"));
        Directory.CreateDirectory(Path.Combine(ac, "content", "tracks", "shuto"));
        if (csp)
        {
            Write(ac, "dwrite.dll", "");
            Write(ac, "extension/config/data_manifest.ini", "[VERSION]\nSHADERS_PATCH=0.2.3\n");
        }
        return ac;
    }

    // Lowercase hex SHA-256, as the manifests hold it.
    public static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    public static void Write(string root, string rel, string text)
    {
        var f = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllText(f, text);
    }

    // Serves the given paths on 127.0.0.1 until disposed; any other path is a 404.
    public static HttpListener Serve(int port, Dictionary<string, byte[]> files)
    {
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        _ = Task.Run(async () =>
        {
            while (l.IsListening)
            {
                HttpListenerContext c;
                try { c = await l.GetContextAsync(); } catch { return; }
                if (files.TryGetValue(c.Request.Url!.AbsolutePath, out var body)) await c.Response.OutputStream.WriteAsync(body);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        });
        return l;
    }
}
