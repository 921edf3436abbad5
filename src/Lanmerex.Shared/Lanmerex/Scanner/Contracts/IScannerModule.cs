namespace Lanmerex.Scanner.Contracts
{
    /// <summary>Модуль DORVILOR Scanner (modules\scanner), загружается ScannerModuleLoader.</summary>
    public interface IScannerModule
    {
        /// <summary>Мажорная версия контракта; агент принимает только 1.</summary>
        int ContractMajor { get; }

        string Version { get; }
    }
}
