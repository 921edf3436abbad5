using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

// Tests share the data folder (%ProgramData%\Lanmerex) and static state of the agent.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanmerex.Tests;

/// <summary>
/// The Baserow stand-in (stubs/BaserowServer), started once per test process on 127.0.0.1 with the
/// tables MARS_Commands, ID and MARS_Releases. baserow.json beside the test assembly points
/// AgentBaserow (and so AgentSheets, AgentIdSheet, Worker) at it. The Add/Rows/Delete helpers talk
/// plain REST, not through the program's client.
/// </summary>
public static class BaserowStandIn
{
    private const string Token = "lanmerex-tests";
    private static readonly Dictionary<string, long> Tables = new() { ["MARS_Commands"] = 1, ["ID"] = 2, ["MARS_Releases"] = 3 };
    private static HttpClient _http = null!;

    /// <summary>PATCH bodies the stand-in received, in order (what the tests of "only these cells" look at).</summary>
    internal static readonly ConcurrentQueue<string> Patches = new();

    /// <summary>While true the stand-in drops every connection, as an unreachable server would.</summary>
    internal static volatile bool Unreachable;

    public static string Url { get; private set; } = "";

    // AgentBaserow reads baserow.json once per process: started before any test can touch it, so a
    // stale file from an earlier run is never read.
    [ModuleInitializer]
    internal static void Start()
    {
        Url = FreeUrl();
        var config = Path.Combine(AppContext.BaseDirectory, "baserow.json");
        File.WriteAllText(config, JsonSerializer.Serialize(new { url = Url, token = Token, tables = Tables }));

        var app = BaserowServer.StandIn.Build(["--urls", Url, "--config", config, "--Logging:LogLevel:Default=Warning"]);
        app.Use(async (ctx, next) =>
        {
            if (Unreachable) { ctx.Abort(); return; }
            if (HttpMethods.IsPatch(ctx.Request.Method))
            {
                ctx.Request.EnableBuffering();
                Patches.Enqueue(await new StreamReader(ctx.Request.Body, leaveOpen: true).ReadToEndAsync());
                ctx.Request.Body.Position = 0;
            }
            await next();
        });
        app.StartAsync().GetAwaiter().GetResult();

        _http = new HttpClient { BaseAddress = new Uri(Url + "/") };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", Token);
    }

    /// <summary>An address on 127.0.0.1 with a port that is free now.</summary>
    internal static string FreeUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        return url;
    }

    private static string Rows(string sheet, string tail = "") =>
        $"api/database/rows/table/{Tables[sheet]}/{tail}{(tail.Contains('?') ? "&" : "?")}user_field_names=true";

    public static async Task<long> AddRowAsync(string sheet, IReadOnlyDictionary<string, string> fields)
    {
        using var response = await _http.PostAsJsonAsync(Rows(sheet), fields);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
    }

    public static async Task<List<Dictionary<string, string>>> RowsAsync(string sheet)
    {
        var rows = new List<Dictionary<string, string>>();
        for (var page = 1; ; page++)
        {
            var json = await _http.GetFromJsonAsync<JsonElement>(Rows(sheet, $"?page={page}&size=200"));
            rows.AddRange(json.GetProperty("results").EnumerateArray().Select(r => r.EnumerateObject()
                .Where(p => p.Name != "order")
                .ToDictionary(p => p.Name, p => p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString()!,
                    JsonValueKind.Null => "",
                    _ => p.Value.GetRawText()
                })));
            if (json.GetProperty("next").ValueKind == JsonValueKind.Null) return rows;
        }
    }

    public static async Task DeleteRowAsync(string sheet, long id)
    {
        using var response = await _http.DeleteAsync(Rows(sheet, id + "/"));
        response.EnsureSuccessStatusCode();
    }
}
