using Xunit;
using static Lanmerex.Tests.WorkerRun;

namespace Lanmerex.Tests;

/// <summary>
/// The service's answers to bad settings, disk, schedule, install, uninstall, Fonmix, update and module
/// commands, through the Worker and the Baserow stand-in.
/// </summary>
public class WorkerCommandErrorsTests
{
    [Fact]
    public async Task Worker_AnswersBadCommandsWithTheError()
    {
        await ResetAsync();
        var old = Stamp(TimeSpan.FromMinutes(1));
        var expected = new Dictionary<string, string>
        {
            ["sleep:maybe"] = "Ошибка: ожидалось sleep:on или sleep:off (",
            // The test process has no administrator rights: the setters refuse.
            ["sleep:on"] = "Нужны права администратора",
            ["timeout:sleep:10"] = "Нужны права администратора",
            ["schedule:add:reboot:mon,funday:03:00"] = "Ошибка: не понял день «funday»: ожидается daily или mon,tue,wed,thu,fri,sat,sun (",
            ["diskcheck:nosuch"] = "Не понял том «nosuch» — нужна буква диска, например C: (",
            // A volume this machine lacks: chkdsk does not run, and the error is the answer.
            [@"diskcheck:Q:\"] = "Не удалось запустить проверку: ",
            ["install:|Касса"] = "Ошибка: не указано, что установить",
            ["installurl:https://evil.example/setup.exe|Чужое"] = "Ошибка: ссылка не из разрешённого хранилища",
            ["uninstallname:a;b|a;b"] = "Ошибка: пустое или недопустимое имя программы",
            ["fonmix:wrong"] = "Ошибка: ожидается fonmix:repair или fonmix:repair|cache=1",
            ["agentupdate:http://updates.example/Lanmerex_Setup.exe"] = "Ошибка: ссылка не из разрешённого хранилища",
            ["moduleremove:nothing"] = "Ошибка: какой модуль удалить — «kkt» или «scanner», а пришло «nothing»",
        };
        var ids = new Dictionary<long, string>();
        foreach (var command in expected.Keys)
            ids[await AddAsync(command, Environment.MachineName, old)] = command;

        // Disk checks answer from a background job, after a progress line: RunAsync waits for the final, stamped answer.
        var rows = await RunAsync(ids.Keys.ToArray());

        foreach (var (id, command) in ids)
            Assert.StartsWith(expected[command], rows[id]["Ответ"]);
    }
}
