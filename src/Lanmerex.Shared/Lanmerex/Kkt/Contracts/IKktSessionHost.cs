namespace Lanmerex.Kkt.Contracts
{
    /// <summary>Состояние «касса занята» в процессе агента, доступное модулю ККТ.</summary>
    public interface IKktSessionHost
    {
        Func<bool>? BusyProbe { get; set; }
        void SetConnected(bool connected, bool writeLog = true);
        void Clear();
    }
}
