using Lanmerex.Services;
using Xunit;
using static Lanmerex.Tests.WorkerRun;

namespace Lanmerex.Tests;

/// <summary>The watchdog service's command poll: which rows it takes, and the gate.</summary>
public class WorkerTests
{
    /// <summary>
    /// An answered row is marked seen:svc, and its answer carries a stamp matching AnswerStamp.
    /// </summary>
    private static void AssertAnswered(Dictionary<string, string> row, string start)
    {
        Assert.Equal("seen:svc", row["Отметка"]);
        Assert.StartsWith(start, row["Ответ"]);
        Assert.Matches(AnswerStamp, row["Ответ"]);
    }

    [Fact]
    public async Task Poll_AnswersThisMachinesOldPrivilegedRows_LeavesTheRest()
    {
        await ResetAsync();
        var me = Environment.MachineName;
        // A minute-old stamp: the worker takes rows this old but leaves fresh ones for later.
        var old = Stamp(TimeSpan.FromMinutes(1));
        var busyFlag = AppPaths.Flag("kkt-busy.flag");
        AppPaths.EnsureDataDirectory();
        // The busy flag makes sleep refuse while work with the till is going on.
        File.WriteAllText(busyFlag, "test");
        try
        {
            var rename = await AddAsync("rename:bad name!", me, old);
            // The machine name is matched regardless of case.
            var tweak = await AddAsync("tweak:nosuch:on", me.ToLowerInvariant(), old);
            var timeout = await AddAsync("timeout:screenoff:abc", me, old);
            var sleep = await AddAsync("sleep:now", me, old);
            var removeEntry = await AddAsync("removeentry:", me, old);
            var clean = await AddAsync("clean:nosuch", me, old);
            var otherMachine = await AddAsync("tweak:nosuch:on", "OTHER-PC-42", old);
            var otherId = await AddAsync("tweak:nosuch:on", me, old, id: "999000999");
            // A row the agent has already marked is left to it.
            var seen = await AddAsync("tweak:nosuch:on", me, old, mark: "seen:agent");
            var fresh = await AddAsync("tweak:nosuch:on", me, Stamp(TimeSpan.Zero));

            var rows = await RunAsync(rename, tweak, timeout, sleep, removeEntry, clean);

            AssertAnswered(rows[rename], "Rename: некорректное имя");
            AssertAnswered(rows[tweak], "Ошибка: настройки «nosuch» нет. Доступные: " + string.Join(", ", TweakService.All.Select(t => t.Id)));
            AssertAnswered(rows[timeout], "Ошибка: ожидалось timeout:");
            AssertAnswered(rows[sleep], "Занято: сон отменён — на машине идёт работа с кассой");
            AssertAnswered(rows[removeEntry], "Removeentry: не указано имя программы");
            AssertAnswered(rows[clean], "Очистка не выполнена: неизвестная цель очистки «nosuch»");
            // Rows for another machine, with another id, already seen or too new keep their mark
            // and get no answer.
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
        await ResetAsync();
        var me = Environment.MachineName;
        var old = Stamp(TimeSpan.FromMinutes(1));
        // With a key set, the gate runs in strict mode for this test.
        using var key = CommandGateTests.WithKey("worker-test-key");
        var unsigned = await AddAsync("tweak:nosuch:on", me, old);
        var command = "tweak:nosuch2:on";
        // The signature goes in the mark column and covers both the stamp and the command text.
        var signed = await AddAsync(command, me, old, mark: CommandGateTests.Sign("worker-test-key", old, command));

        var rows = await RunAsync(unsigned, signed);

        AssertAnswered(rows[unsigned], "Не выполнена: строгий режим: команда без подписи");
        // The signed row passes the gate and reaches the tweak handler, which rejects the unknown
        // setting.
        AssertAnswered(rows[signed], "Ошибка: настройки «nosuch2» нет");
    }
}
