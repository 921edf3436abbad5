using Xunit;
using static Lanmerex.Tests.WorkerRun;

namespace Lanmerex.Tests;

/// <summary>The service's answers to Windows-settings, disk and schedule commands, through the Worker and the Baserow stand-in.</summary>
public class WorkerSystemCommandsTests
{
    [Fact]
    public async Task Worker_AnswersBadSettingsDiskAndScheduleCommandsWithTheError()
    {
        await ResetAsync();
        var old = Stamp(TimeSpan.FromMinutes(1));
        var commands = new[]
        {
            "sleep:maybe", "sleep:on", "timeout:sleep:10", "schedule:add:reboot:mon,funday:03:00",
            "diskcheck:nosuch", @"diskcheck:Q:\",
        };
        var ids = new List<long>();
        foreach (var command in commands)
            ids.Add(await AddAsync(command, Environment.MachineName, old));

        // Disk checks answer from a background job, after a progress line: RunAsync waits for the final, stamped answer.
        var rows = await RunAsync(ids.ToArray());

        string Answer(int i) => rows[ids[i]]["Ответ"];
        Assert.StartsWith("Ошибка: ожидалось sleep:on или sleep:off (", Answer(0));
        // The test process has no administrator rights: the setters refuse.
        Assert.StartsWith("Нужны права администратора", Answer(1));
        Assert.StartsWith("Нужны права администратора", Answer(2));
        Assert.StartsWith("Ошибка: не понял день «funday»: ожидается daily или mon,tue,wed,thu,fri,sat,sun (", Answer(3));
        Assert.StartsWith("Не понял том «nosuch» — нужна буква диска, например C: (", Answer(4));
        // A volume this machine lacks: chkdsk does not run, and the error is the answer.
        Assert.StartsWith("Не удалось запустить проверку: ", Answer(5));
    }
}
