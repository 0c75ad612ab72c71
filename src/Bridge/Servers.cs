/*
 * Probes a fixed list of game servers over HTTP and turns each server's JSON reply into a status
 * row. ProbeAll starts one probe per known entry at once, waits for all of them, drops failures
 * and sorts the rest by client count. FetchTrack reuses the same probe for one address and keeps
 * only the track. All requests share one HttpClient with a three-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalsaVia.Bridge;

/// <summary>
/// Known game servers and a live status probe over each server's HTTP /INFO endpoint.
/// </summary>
public static class Servers
{
    /// <summary>
    /// Probe only contacts the Http port; Udp is copied into the result unchanged.
    /// </summary>
    public record Entry(string Key, string Ip, int Http, int Udp);

    public record Live(string Key, string Ip, int Http, int Udp, string Name, string Track, int Clients, int MaxClients, string[] Cars);

    public static readonly Entry[] Known =
    {
        new Entry("T2_brookln", "203.0.113.10", 2050, 2000),
        new Entry("T2_Nagao_uphill", "203.0.113.10", 2051, 2001),
        new Entry("T2_EK_Momiji", "203.0.113.10", 2052, 2002),
        new Entry("T1_EK_Tsubaki", "203.0.113.10", 2053, 2003),
        new Entry("P_Hakone", "203.0.113.10", 2054, 2004),
        new Entry("T1_Akina", "203.0.113.10", 2055, 2005),
        new Entry("T3_Horizon", "203.0.113.10", 2056, 2006),
        new Entry("P_Mountain_Futatabi", "203.0.113.10", 2057, 2007),
        new Entry("T1_Mountain_Futatabi", "203.0.113.10", 2058, 2008),
        new Entry("P_Sakanotsuji", "203.0.113.10", 2059, 2009),
        new Entry("T3_Shiesty", "203.0.113.10", 2060, 2010),
        new Entry("T1_German", "203.0.113.10", 6000, 5000),
        new Entry("T2_JDM", "203.0.113.10", 6001, 5001),
        new Entry("T1_Muscle", "203.0.113.10", 6002, 5002),
        new Entry("T2_Daikoku", "203.0.113.10", 6003, 5003),
        new Entry("T1_SUV", "203.0.113.10", 6004, 5004),
        new Entry("T2_PROXY", "203.0.113.10", 6005, 5005),
        new Entry("T3_Custom", "203.0.113.10", 6006, 5006),
        new Entry("P_Horizon", "203.0.113.10", 6007, 5007),
        new Entry("P_German", "203.0.113.10", 6008, 5008),
        new Entry("T2_FDR", "203.0.113.10", 6009, 5009),
        new Entry("T2_exotics", "203.0.113.10", 6010, 5010),
        new Entry("T2_Cg_Lagoon", "203.0.113.10", 6011, 5011),
    };

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

    public static async Task<List<Live>> ProbeAll()
    {
        // CALSAVIA_SERVER_HOST replaces the Known address, so the rows (and a join from them) target it too.
        var host = Environment.GetEnvironmentVariable("CALSAVIA_SERVER_HOST");
        // The with expression copies an entry and swaps only its address. When the variable is
        // unset, host is null and each entry keeps its own Ip.
        var tasks = Known.Select(e => Probe(e with { Ip = host ?? e.Ip })).ToArray();
        await Task.WhenAll(tasks);
        // Every task has finished, so Result does not block. Cast only narrows the nullable type
        // after the null filter. Ties in Clients keep the Known order because OrderByDescending is
        // stable.
        return tasks.Select(t => t.Result).Where(r => r != null).Cast<Live>().OrderByDescending(r => r.Clients).ToList();
    }

    public static async Task<string> FetchTrack(string ip, int http)
    {
        // The key and UDP port are not read here. An unreachable server or a reply without a track
        // gives an empty string.
        return (await Probe(new Entry("link", ip, http, 0)))?.Track ?? "";
    }

    private static async Task<Live?> Probe(Entry e)
    {
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync($"http://{e.Ip}:{e.Http}/INFO"));
            var root = doc.RootElement;

            // A missing key or a JSON null gives an empty string. A non-string value makes
            // GetString throw, which drops the whole server through the catch below.
            string Str(string k) => root.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
            // A missing key, a non-number or a non-integer such as 2.5 gives 0.
            int Int(string k) => root.TryGetProperty(k, out var v) && v.TryGetInt32(out var n) ? n : 0;

            // Null and empty names are removed. A non-string element throws, as in Str.
            string[] cars = root.TryGetProperty("cars", out var c) && c.ValueKind == JsonValueKind.Array
                ? c.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x != "").ToArray()
                : Array.Empty<string>();

            return new Live(e.Key, e.Ip, e.Http, e.Udp, Str("name"), Str("track"), Int("clients"), Int("maxclients"), cars);
        }
        catch
        {
            // A timeout, refused connection, non-success status or bad JSON all end here, and
            // ProbeAll filters out the resulting null.
            return null;
        }
    }
}
