namespace Lanmerex.Kkt.Contracts
{
    /// <summary>Службы агента, доступные модулю ККТ во время команды.</summary>
    public interface IKktHostServices
    {
        void Info(string message);
        void Warn(string message);

        /// <summary>Ход выполнения команды для инженера.</summary>
        void Report(string progress);

        Task<string?> ReadPayloadAsync();
        Task<bool> WritePayloadAsync(string payload);

        /// <summary>Связь с кассой открыта / закрыта.</summary>
        void SessionOpened();
        void SessionClosed();

        /// <summary>Сохраняет резервную копию настроек ККТ; возвращает путь к файлу.</summary>
        string SaveSettingsBackup(string serial, string json);
    }
}
