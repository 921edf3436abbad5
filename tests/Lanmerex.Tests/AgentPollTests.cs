using Lanmerex.Services;
using Xunit;
using static Lanmerex.Tests.WorkerRun;

namespace Lanmerex.Tests;

/// <summary>
/// The agent's MARS_Commands poll (MarsBridge) against the Baserow stand-in. kkt rows are not run
/// here: KktRemoteService always syncs the banner (WPF) when a command ends.
/// </summary>
public class AgentPollTests
{
    /// <summary>
    /// Each row is addressed to this machine and stamped secondsAgo in the past, which lets a test
    /// make a row look older than the service's window.
    /// </summary>
    private static Task<long> AddCommandAsync(string command, string mark = "", int secondsAgo = 0) =>
        AddAsync(command, Environment.MachineName, Stamp(TimeSpan.FromSeconds(secondsAgo)), mark);

    /// <summary>
    /// A cell the row lacks reads as "", so an untouched row compares equal to ("", "").
    /// </summary>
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
        // The "seen:svc" mark means the service has claimed the row, so the poll must leave both
        // its mark and its answer as they are.
        var taken = await AddCommandAsync("kktupdate:https://updates.example/kkt-setup.exe", "seen:svc");
        // The URL before the first '|' is empty. The row is still marked seen:agent and answered
        // with an error.
        var noUrl = await AddCommandAsync("kktupdate:|Драйвер ККТ 10.10|force");

        await PollAsync();

        Assert.Equal(("seen:svc", ""), await RowAsync(taken));
        var (mark, answer) = await RowAsync(noUrl);
        Assert.Equal("seen:agent", mark);
        Assert.Matches("^Ошибка: не указана ссылка на установщик драйвера ККТ" + AnswerStamp, answer);
    }

    [Fact]
    public async Task NightAndLiteRows_AreAnsweredByTheAgent()
    {
        // night:set writes the settings file, and SavedFiles puts it back when the test ends.
        using var saved = new SavedFiles(NightSettings.FilePath);
        var set = await AddCommandAsync("night:set|time=1:30;budget=45");
        var bad = await AddCommandAsync("night:set|budget=1");
        var lite = await AddCommandAsync("lite:status");
        var unknown = await AddCommandAsync("lite:nosuch");

        await PollAsync();

        // The answer echoes the whole settings line. A time of "1:30" comes back padded to
        // "01:30".
        Assert.Matches(@"^NIGHT:enabled=0\|time=01:30\|shutdown=0\|shutdownat=01:00\|budget=45\|update=1\|source=mars" + AnswerStamp, (await RowAsync(set)).Answer);
        Assert.Equal(("01:30", 45), (NightSettings.Load().Time, NightSettings.Load().BudgetMinutes));
        // The budget must be from 5 to 300 minutes, so 1 is refused and nothing is written.
        Assert.Matches("^Ошибка: budget=1: нужно от 5 до 300 минут" + AnswerStamp, (await RowAsync(bad)).Answer);
        Assert.Matches(@"^LITE:state=\w+\|version=" , (await RowAsync(lite)).Answer);
        Assert.Matches("^Ошибка: неизвестная команда lite «nosuch»", (await RowAsync(unknown)).Answer);
    }

    [Fact]
    public async Task UninstallAndRemoveEntryRows_AreTakenOnlyOnceTheServiceLeftThem()
    {
        var fresh = await AddCommandAsync("removeentry:Old Cash Program 1.0");
        // A fresh unmarked row is left to the service. A row 120 seconds old counts as left by it,
        // so the agent takes it.
        var left = await AddCommandAsync("removeentry:Old Cash Program 1.0", secondsAgo: 120);
        var uninstall = await AddCommandAsync("uninstallname:Old Cash Program 1.0", secondsAgo: 120);

        await PollAsync();

        Assert.Equal(("", ""), await RowAsync(fresh));
        // No registry here: the entry is not found, as on a machine where it is already gone.
        Assert.Matches("^Removeentry: записи «Old Cash Program 1.0» в списке программ нет" + AnswerStamp, (await RowAsync(left)).Answer);
        Assert.Matches("^«Old Cash Program 1.0»: среди установленных программ не найдено." + AnswerStamp, (await RowAsync(uninstall)).Answer);
    }

    [Fact]
    public async Task BusinessRow_IsSavedForTheStatusPage_AndANonNumberIsRefused()
    {
        // business:1 writes settings.json, and SavedFiles puts it back when the test ends.
        using var saved = new SavedFiles(AppPaths.Flag("settings.json"));
        int? raised = null;
        Action<int> changed = id => raised = id;
        // The event is static, so the handler is removed in finally to keep it from reaching later
        // tests.
        ConfigManager.BusinessChanged += changed;
        try
        {
            var business = await AddCommandAsync("business:1");
            var bad = await AddCommandAsync("business:Дринкит");

            await PollAsync();

            Assert.Matches("^Бизнес машины: Дринкит" + AnswerStamp, (await RowAsync(business)).Answer);
            // Both the stored value and the event carry the number 1.
            Assert.Equal<(int?, int?)>((1, 1), (new ConfigManager().GetBusiness(), raised));
            Assert.Matches(@"^Ошибка: номер бизнеса должен быть числом \(business:<номер>\), получено «Дринкит»" + AnswerStamp, (await RowAsync(bad)).Answer);
        }
        finally
        {
            ConfigManager.BusinessChanged -= changed;
        }
    }
}
