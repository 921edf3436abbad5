using Xunit;
using static Lanmerex.Tests.WorkerRun;

namespace Lanmerex.Tests;

/// <summary>The service's answers to bad install, uninstall, Fonmix, update and module commands, through the Worker and the Baserow stand-in.</summary>
public class WorkerSoftwareCommandsTests
{
    [Fact]
    public async Task Worker_RefusesUnsafeOrEmptySoftwareCommandsWithTheError()
    {
        await ResetAsync();
        var old = Stamp(TimeSpan.FromMinutes(1));
        var expected = new Dictionary<string, string>
        {
            ["install:|Касса"] = "Ошибка: не указано, что установить",
            ["installurl:https://evil.example/setup.exe|Чужое"] = "Ошибка: ссылка не из разрешённого хранилища",
            ["uninstallname:a;b|a;b"] = "Ошибка: пустое или недопустимое имя программы",
            ["uninstallname: |x"] = "Ошибка: пустое или недопустимое имя программы",
            ["fonmix:wrong"] = "Ошибка: ожидается fonmix:repair или fonmix:repair|cache=1",
            ["agentupdate:http://updates.example/Lanmerex_Setup.exe"] = "Ошибка: ссылка не из разрешённого хранилища",
            ["moduleremove:nothing"] = "Ошибка: какой модуль удалить — «kkt» или «scanner», а пришло «nothing»",
        };
        var ids = new Dictionary<long, string>();
        foreach (var command in expected.Keys)
            ids[await AddAsync(command, Environment.MachineName, old)] = command;

        var rows = await RunAsync(ids.Keys.ToArray());

        foreach (var (id, command) in ids)
            Assert.StartsWith(expected[command], rows[id]["Ответ"]);
    }
}
