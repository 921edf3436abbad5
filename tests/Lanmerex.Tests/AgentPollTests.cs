using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>
/// The agent's MARS_Commands poll (MarsBridge) against the Baserow stand-in; kkt rows go through
/// KktRemoteService to the KKT stand-in module that the test build puts in modules/kkt.
/// </summary>
public class AgentPollTests
{
    private const string Stamp = @" \(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d UTC\)$";

    public AgentPollTests() => BaserowStandIn.EnsureStarted();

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

    [Fact(Skip = "KktRemoteService.ExecuteCoreAsync always calls SyncBanner (RemoteWorkBanner) in its finally: PresentationFramework is missing on Linux")]
    public async Task KktRows_AreClaimedByTheAgent_AndAnsweredByTheModule()
    {
        var health = await AddCommandAsync("kkt:health");
        var unknown = await AddCommandAsync("kkt:nosuch");

        await PollAsync();

        var (mark, answer) = await RowAsync(health);
        Assert.Equal("seen:agent", mark);
        Assert.Matches(@"^KKTHEALTH:level=ok\|shift=closed\|kkm_serial=\w+" + Stamp, answer);
        Assert.Matches("^KKTERR:неизвестная команда ККМ «nosuch»\\. Обновите MARS или агент\\." + Stamp, (await RowAsync(unknown)).Answer);
    }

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
}
