using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>
/// The agent's MARS_Commands poll (MarsBridge) against the Baserow stand-in. kkt rows are not run
/// here: KktRemoteService always syncs the banner (WPF) when a command ends.
/// </summary>
public class AgentPollTests
{
    private const string Stamp = @" \(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d UTC\)$";

    private static Task<long> AddCommandAsync(string command, string mark = "") =>
        BaserowStandIn.AddRowAsync("MARS_Commands", new Dictionary<string, string>
        {
            ["Время"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            ["Компьютер"] = Environment.MachineName,
            ["Команда"] = command,
            ["Отметка"] = mark,
        });

    private static async Task<(string Mark, string Answer)> RowAsync(long id)
    {
        var row = (await BaserowStandIn.RowsAsync("MARS_Commands")).Single(r => r["id"] == id.ToString());
        return (row.GetValueOrDefault("Отметка", ""), row.GetValueOrDefault("Ответ", ""));
    }

    /// <summary>One poll pass, then the answers of every command it started.</summary>
    private static async Task PollAsync() => await Task.WhenAll(await MarsBridge.PollAgentCommandsAsync());

    [Fact]
    public async Task RowTakenByTheService_IsLeftAlone_AndKktUpdateWithoutUrlIsRefused()
    {
        var taken = await AddCommandAsync("kktupdate:https://updates.example/kkt-setup.exe", "seen:svc");
        var noUrl = await AddCommandAsync("kktupdate:|Драйвер ККТ 10.10|force");

        await PollAsync();

        Assert.Equal(("seen:svc", ""), await RowAsync(taken));
        var (mark, answer) = await RowAsync(noUrl);
        Assert.Equal("seen:agent", mark);
        Assert.Matches("^Ошибка: не указана ссылка на установщик драйвера ККТ" + Stamp, answer);
    }

    [Fact]
    public async Task NightAndLiteRows_AreAnsweredByTheAgent()
    {
        var saved = File.Exists(NightSettings.FilePath) ? File.ReadAllBytes(NightSettings.FilePath) : null;
        try
        {
            var set = await AddCommandAsync("night:set|time=1:30;budget=45");
            var bad = await AddCommandAsync("night:set|budget=1");
            var lite = await AddCommandAsync("lite:status");
            var unknown = await AddCommandAsync("lite:nosuch");

            await PollAsync();

            Assert.Matches(@"^NIGHT:enabled=0\|time=01:30\|shutdown=0\|shutdownat=01:00\|budget=45\|update=1\|source=mars" + Stamp, (await RowAsync(set)).Answer);
            Assert.Equal(("01:30", 45), (NightSettings.Load().Time, NightSettings.Load().BudgetMinutes));
            Assert.Matches("^Ошибка: budget=1: нужно от 5 до 300 минут" + Stamp, (await RowAsync(bad)).Answer);
            Assert.Matches(@"^LITE:state=\w+\|version=" , (await RowAsync(lite)).Answer);
            Assert.Matches("^Ошибка: неизвестная команда lite «nosuch»", (await RowAsync(unknown)).Answer);
        }
        finally
        {
            if (saved is null) File.Delete(NightSettings.FilePath);
            else File.WriteAllBytes(NightSettings.FilePath, saved);
        }
    }
}
