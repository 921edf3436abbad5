using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

public class AgentUpdateTests
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest. A short pin such as "12ab" is refused.
    /// </summary>
    private static readonly string Pin = new('c', 64);

    [Fact]
    public void ParseRequest_TakesTheShaPinAndRefusesForeignLinksAndBadPins()
    {
        var request = AgentUpdate.ParseRequest(AgentUpdate.KktModule,
            $"https://updates.example/Lanmerex_KktModule_Setup.exe|sha256={Pin}|force|then=kkt:health");
        // force becomes true, and then=kkt:health is kept as "health" without its prefix.
        Assert.Equal(new AgentUpdate.Request("https://updates.example/Lanmerex_KktModule_Setup.exe", true, Pin, "health", null), request);
        // The follow-up command belongs only to the KKT module.
        Assert.Equal("", AgentUpdate.ParseRequest(AgentUpdate.Agent, "https://updates.example/a.exe|then=kkt:health").Then);

        Assert.Contains("sha256", AgentUpdate.ParseRequest(AgentUpdate.Agent, "https://updates.example/a.exe|sha256=12ab").Error);
        // The host is allowed, but http is still refused.
        Assert.Contains("разрешённого", AgentUpdate.ParseRequest(AgentUpdate.Agent, $"http://updates.example/a.exe|sha256={Pin}").Error);
        Assert.Contains("не указана ссылка", AgentUpdate.ParseRequest(AgentUpdate.ScannerModule, "").Error);
    }
}
