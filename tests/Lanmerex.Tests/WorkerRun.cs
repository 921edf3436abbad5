using Lanmerex.Service;
using Lanmerex.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanmerex.Tests;

/// <summary>MARS_Commands rows for the poll tests, and the watchdog service in-process, as Program.RunService hosts it, against the Baserow stand-in.</summary>
internal static class WorkerRun
{
    public const string Sheet = "MARS_Commands";

    /// <summary>How the program ends a final answer in column E.</summary>
    public const string AnswerStamp = @" \(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d UTC\)$";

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
        if (File.Exists(CommandGateTests.KeyPath)) File.Delete(CommandGateTests.KeyPath);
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
        using var nightState = new SavedFiles(NightState.FilePath);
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
        }
    }
}
