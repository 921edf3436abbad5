using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>The night run through KktRemoteService and the KKT stand-in module from modules/kkt.</summary>
public class KktNightServiceTests
{
    [Fact(Skip = "KktRemoteService.ExecuteCoreAsync always calls SyncBanner (RemoteWorkBanner) in its finally: PresentationFramework is missing on Linux")]
    public async Task ManualRun_AnswersWithTheModulesNight_AndLeavesTheNightOpen()
    {
        var saved = File.Exists(NightState.FilePath) ? File.ReadAllText(NightState.FilePath) : null;
        try
        {
            var answer = await new KktNightService().RunAsync(NightSettings.Load(), "test-night", manual: true);

            Assert.StartsWith("NIGHT:result=ok|connected=1|summary=кассовых программ не было; смена закрыта, архив ФН прочитан", answer);
            Assert.EndsWith("|kkt=KKTNIGHT:result:ok/connected:1/steps:смена закрыта, архив ФН прочитан", answer);
            var state = NightState.Load();
            // A manual run records its outcome but does not mark the night done.
            Assert.Equal((true, true, ""), (state.LastOk, state.LastConnected, state.RunDoneFor));
        }
        finally
        {
            if (saved is null) File.Delete(NightState.FilePath);
            else File.WriteAllText(NightState.FilePath, saved);
        }
    }
}
