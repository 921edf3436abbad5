using System.Globalization;
using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>KktMonitorService's publish as the main window gives it: MarsBridge.PublishMonitorAsync.</summary>
public class KktMonitorServiceTests
{
    [Fact]
    public async Task Publish_AppendsAFinishedHealthRowForThisMachine()
    {
        // A fresh GUID makes the text unique, so Single finds only this run's row among rows left
        // by other runs.
        var text = "KKTHEALTH:level=warn|issues=" + Guid.NewGuid().ToString("N");

        Assert.True(await MarsBridge.PublishMonitorAsync(text));

        var row = (await BaserowStandIn.RowsAsync("MARS_Commands")).Single(r => r.GetValueOrDefault("Ответ") == text);
        Assert.Equal((Environment.MachineName, "kkt:health", "seen:agent"), (row["Компьютер"], row["Команда"], row["Отметка"]));
        // The time is read back as UTC and must be under a minute old.
        var time = DateTime.ParseExact(row["Время"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        Assert.InRange(DateTime.UtcNow - time.ToUniversalTime(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }
}
