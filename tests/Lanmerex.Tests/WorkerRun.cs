using Lanmerex.Service;
using Lanmerex.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanmerex.Tests;

/// <summary>The watchdog service in-process, as Program.RunService hosts it, against the Baserow stand-in.</summary>
internal static class WorkerRun
{
    public const string Sheet = "MARS_Commands";
    public static readonly string KeyPath = Path.Combine(AppPaths.SecureDirectory, "command.key");

    public static string Stamp(TimeSpan ago) => (DateTime.UtcNow - ago).ToString("yyyy-MM-dd HH:mm:ss");

    public static Task<long> AddAsync(string command, string target, string time, string mark = "", string id = "")
        => BaserowStandIn.AddRowAsync(Sheet, new Dictionary<string, string>
        {
            ["Время"] = time, ["Компьютер"] = target, ["Команда"] = command, ["Отметка"] = mark, ["Ответ"] = "", ["ID"] = id,
        });

    /// <summary>Rows left by earlier tests would be polled too: the sheet starts empty, and no signing key is left.</summary>
    public static async Task ResetAsync()
    {
        foreach (var row in await BaserowStandIn.RowsAsync(Sheet))
            await BaserowStandIn.DeleteRowAsync(Sheet, long.Parse(row["id"]));
        if (File.Exists(KeyPath)) File.Delete(KeyPath);
    }

    /// <summary>Runs the Worker until every row in <paramref name="answered"/> has its final, stamped answer (90 s at most).</summary>
    public static async Task<Dictionary<long, Dictionary<string, string>>> RunAsync(params long[] answered)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["CheckIntervalSeconds"] = "3",
            ["CommandsPollSeconds"] = "10",
        }).Build();
        // Between 00:00 and 06:00 the default night window is open and the Worker's night update writes its state.
        var nightState = File.Exists(NightState.FilePath) ? File.ReadAllBytes(NightState.FilePath) : null;
        using var worker = new Worker(NullLogger<Worker>.Instance, config);
        using var stop = new CancellationTokenSource();
        await worker.StartAsync(stop.Token);
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (true)
            {
                var rows = (await BaserowStandIn.RowsAsync(Sheet)).ToDictionary(r => long.Parse(r["id"]));
                if (answered.All(id => rows[id]["Ответ"].EndsWith(" UTC)")) || DateTime.UtcNow > deadline)
                    return rows;
                await Task.Delay(500);
            }
        }
        finally
        {
            stop.Cancel();
            await worker.StopAsync(CancellationToken.None);
            if (nightState == null) File.Delete(NightState.FilePath);
            else File.WriteAllBytes(NightState.FilePath, nightState);
        }
    }
}
