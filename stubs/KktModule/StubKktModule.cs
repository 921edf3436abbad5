using Lanmerex.Kkt.Contracts;

namespace Lanmerex.Kkt;

/// <summary>
/// Заглушка модуля ККТ: стоит вместо настоящего модуля с драйвером кассы, которого здесь нет.
/// Отвечает на команды агента так, будто к машине подключена исправная касса с закрытой сменой.
/// connect/disconnect сообщают агенту об открытии и закрытии связи (SessionOpened/SessionClosed).
/// </summary>
public sealed class StubKktModule : IKktModule
{
    private const string Serial = "STUB0000000001";

    private volatile bool _connected;

    public int ContractMajor => 1;

    public string Version => "0.0-stub";

    public bool HasSavedKkt => true;

    public object? CurrentWindow => null;

    public bool IsRemoteConnected => _connected;

    public TimeSpan? LongestStalledOperation => null;

    public void CloseWindowForced()
    {
        // Окна у заглушки нет.
    }

    public Task<string?> ExecuteAsync(string command, string value, IKktHostServices host)
    {
        string? answer;
        switch (command)
        {
            case "connect":
                // A repeated connect keeps the open link and tells the agent nothing new.
                if (!_connected)
                {
                    _connected = true;
                    host.SessionOpened();
                }
                answer = "KKTOK:связь с кассой " + Serial + " открыта";
                break;
            case "disconnect":
                if (_connected)
                {
                    _connected = false;
                    host.SessionClosed();
                }
                answer = "KKTOK:связь с кассой закрыта";
                break;
            case "status":
                answer = $"KKTSTATUS:connected={(_connected ? 1 : 0)}|shift=closed|kkm_serial={Serial}";
                break;
            case "health":
                answer = "KKTHEALTH:level=ok|shift=closed|kkm_serial=" + Serial;
                break;
            case "settings-backup":
                host.SaveSettingsBackup(Serial, "{\"serial\":\"" + Serial + "\"}");
                answer = "KKTBACKUP:result=ok";
                break;
            case "shift-check":
                answer = "KKTSHIFT:state=closed";
                break;
            case "kkm-poll":
                answer = "KKTKKM:state=online";
                break;
            case "night":
                answer = "KKTNIGHT:result=ok|connected=1|steps=смена закрыта, архив ФН прочитан";
                break;
            case "lite-migrate":
                answer = "KKTMIGRATE:result=nolite";
                break;
            default:
                answer = null;
                break;
        }
        return Task.FromResult(answer);
    }
}
