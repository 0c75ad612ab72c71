using System.Collections.Specialized;
using System.Diagnostics;
using System.Web;
using Microsoft.Win32;

namespace CalsaVia.Bridge;

public static class Protocol
{
    public record JoinArgs(string Ip, int Udp, int Http, string Car, string Track);

    /// <summary>Register the ixvaza:// URL handler for the current user.</summary>
    public static bool Register()
    {
        try
        {
            string? exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (exe == null) return false;
            using RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ixvaza");
            k.SetValue("", "URL:IxvaZa Protocol");
            // The empty "URL Protocol" value is what marks this key as a URL scheme handler.
            k.SetValue("URL Protocol", "");
            using RegistryKey ic = k.CreateSubKey("DefaultIcon"); ic.SetValue("", $"\"{exe}\",0");
            using RegistryKey cmd = k.CreateSubKey(@"shell\open\command"); cmd.SetValue("", $"\"{exe}\" \"%1\"");
            return true;
        }
        catch { return false; }
    }

    /// <summary>Parse a ixvaza://join?ip=..&udp=..&http=..&car=..&track=.. deep link from argv.</summary>
    public static JoinArgs? ParseJoin(string[] args)
    {
        foreach (string a in args)
        {
            if (!a.StartsWith("ixvaza://", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                Uri u = new(a);
                if (!u.Host.Equals("join", StringComparison.OrdinalIgnoreCase)) continue;
                NameValueCollection q = HttpUtility.ParseQueryString(u.Query);
                string? ip = q["ip"];
                string car = q["car"] ?? "";
                if (ip == null) continue;
                int.TryParse(q["udp"], out int udp);
                int.TryParse(q["http"], out int http);
                if (udp > 0 && http > 0) return new JoinArgs(ip, udp, http, car, q["track"] ?? "");
            }
            catch { }
        }
        // Null when no argument qualifies; otherwise the first valid link has already been
        // returned.
        return null;
    }
}
