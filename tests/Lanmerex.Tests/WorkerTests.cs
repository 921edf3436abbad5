using System.Reflection;
using Lanmerex.Service;
using Lanmerex.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>The watchdog service in-process, as Program.RunService hosts it, against the Baserow stand-in.</summary>
public class WorkerTests
{
    private const string Sheet = "MARS_Commands";
    private static readonly string KeyPath = Path.Combine(AppPaths.SecureDirectory, "command.key");

    private static string Stamp(TimeSpan ago) => (DateTime.UtcNow - ago).ToString("yyyy-MM-dd HH:mm:ss");

    private static Task<long> AddAsync(string command, string target, string time, string mark = "", string id = "")
        => BaserowStandIn.AddRowAsync(Sheet, new Dictionary<string, string>
        {
            ["Время"] = time, ["Компьютер"] = target, ["Команда"] = command, ["Отметка"] = mark, ["Ответ"] = "", ["ID"] = id,
        });

    /// <summary>Runs the Worker until every row in <paramref name="answered"/> has an answer (60 s at most).</summary>
    private static async Task<Dictionary<long, Dictionary<string, string>>> RunWorkerAsync(params long[] answered)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["CheckIntervalSeconds"] = "3",
            ["CommandsPollSeconds"] = "10",
        }).Build();
        using var worker = new Worker(NullLogger<Worker>.Instance, config);
        using var stop = new CancellationTokenSource();
        await worker.StartAsync(stop.Token);
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                var rows = (await BaserowStandIn.RowsAsync(Sheet)).ToDictionary(r => long.Parse(r["id"]));
                if (answered.All(id => rows[id]["Ответ"].Length > 0) || DateTime.UtcNow > deadline)
                    return rows;
                await Task.Delay(500);
            }
        }
        finally
        {
            stop.Cancel();
            await worker.StopAsync(CancellationToken.None);
            // The service switched this process to its own busy flag; the agent-side tests after us want the agent's.
            typeof(AgentJobs).GetField("_ownFlagName", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, "agent-busy.flag");
        }
    }

    /// <summary>Rows left by earlier tests would be polled too: the sheet starts empty.</summary>
    private static async Task ClearSheetAsync()
    {
        foreach (var row in await BaserowStandIn.RowsAsync(Sheet))
            await BaserowStandIn.DeleteRowAsync(Sheet, long.Parse(row["id"]));
    }

    private static void AssertAnswered(Dictionary<string, string> row, string start)
    {
        Assert.Equal("seen:svc", row["Отметка"]);
        Assert.StartsWith(start, row["Ответ"]);
        Assert.Matches(@"\(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d UTC\)$", row["Ответ"]);
    }

    [Fact]
    public async Task Poll_AnswersThisMachinesOldPrivilegedRows_LeavesTheRest()
    {
        await ClearSheetAsync();
        File.Delete(KeyPath);
        var me = Environment.MachineName;
        var old = Stamp(TimeSpan.FromMinutes(1));
        var busyFlag = AppPaths.Flag("kkt-busy.flag");
        File.WriteAllText(busyFlag, "test");
        try
        {
            var rename = await AddAsync("rename:bad name!", me, old);
            var tweak = await AddAsync("tweak:nosuch:on", me.ToLowerInvariant(), old);
            var timeout = await AddAsync("timeout:screenoff:abc", me, old);
            var sleep = await AddAsync("sleep:now", me, old);
            var removeEntry = await AddAsync("removeentry:", me, old);
            var clean = await AddAsync("clean:nosuch", me, old);
            var otherMachine = await AddAsync("tweak:nosuch:on", "OTHER-PC-42", old);
            var otherId = await AddAsync("tweak:nosuch:on", me, old, id: "999000999");
            var seen = await AddAsync("tweak:nosuch:on", me, old, mark: "seen:agent");
            var fresh = await AddAsync("tweak:nosuch:on", me, Stamp(TimeSpan.Zero));

            var rows = await RunWorkerAsync(rename, tweak, timeout, sleep, removeEntry, clean);

            AssertAnswered(rows[rename], "Rename: некорректное имя");
            AssertAnswered(rows[tweak], "Ошибка: настройки «nosuch» нет. Доступные: sleep, updates");
            AssertAnswered(rows[timeout], "Ошибка: ожидалось timeout:");
            AssertAnswered(rows[sleep], "Занято: сон отменён — на машине идёт работа с кассой");
            AssertAnswered(rows[removeEntry], "Removeentry: не указано имя программы");
            AssertAnswered(rows[clean], "Очистка не выполнена: неизвестная цель очистки «nosuch»");
            foreach (var (id, mark) in new[] { (otherMachine, ""), (otherId, ""), (seen, "seen:agent"), (fresh, "") })
            {
                Assert.Equal(mark, rows[id]["Отметка"]);
                Assert.Equal("", rows[id]["Ответ"]);
            }
        }
        finally
        {
            File.Delete(busyFlag);
        }
    }

    [Fact]
    public async Task Poll_InStrictModeRefusesUnsignedRowsAndRunsSignedOnes()
    {
        await ClearSheetAsync();
        var me = Environment.MachineName;
        var old = Stamp(TimeSpan.FromMinutes(1));
        Directory.CreateDirectory(AppPaths.SecureDirectory);
        File.WriteAllText(KeyPath, "worker-test-key");
        try
        {
            var unsigned = await AddAsync("tweak:nosuch:on", me, old);
            var command = "tweak:nosuch2:on";
            var signed = await AddAsync(command, me, old, mark: CommandGateTests.Sign("worker-test-key", old, command));

            var rows = await RunWorkerAsync(unsigned, signed);

            AssertAnswered(rows[unsigned], "Не выполнена: строгий режим: команда без подписи");
            AssertAnswered(rows[signed], "Ошибка: настройки «nosuch2» нет");
        }
        finally
        {
            File.Delete(KeyPath);
            File.Delete(Path.Combine(AppPaths.SecureDirectory, "state", "command-signatures.txt"));
        }
    }
}
