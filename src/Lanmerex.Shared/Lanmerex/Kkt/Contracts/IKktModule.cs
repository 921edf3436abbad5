namespace Lanmerex.Kkt.Contracts
{
    /// <summary>
    /// Модуль ККТ (modules\kkt\module.json → сборка с реализацией). Агент загружает его
    /// через KktModuleLoader и передаёт команды MARS.
    /// </summary>
    public interface IKktModule
    {
        /// <summary>Мажорная версия контракта; агент принимает только 1.</summary>
        int ContractMajor { get; }

        string Version { get; }

        /// <summary>На кассе сохранены настройки ККТ.</summary>
        bool HasSavedKkt { get; }

        /// <summary>Открытое окно модуля или null; агент только сравнивает его с null.</summary>
        object? CurrentWindow { get; }

        /// <summary>Связь инженера с кассой открыта.</summary>
        bool IsRemoteConnected { get; }

        /// <summary>Самая долгая незавершённая операция с ККТ или null.</summary>
        TimeSpan? LongestStalledOperation { get; }

        /// <summary>Закрыть окно модуля без вопросов (вызывается в потоке окна).</summary>
        void CloseWindowForced();

        /// <summary>Выполнить команду; null — модуль её не знает.</summary>
        Task<string?> ExecuteAsync(string command, string value, IKktHostServices host);
    }
}
