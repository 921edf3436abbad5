using System.Runtime.InteropServices;

namespace Lanmerex.Services;

public sealed partial class KeyboardService
{
    /// <summary>
    /// COM-класс сенсорной клавиатуры (CLSID UIHostNoLaunch), который регистрирует запущенный
    /// TabTip.exe; его объект отдаёт <see cref="ITipInvocation"/>. Сам TabTip не запускает —
    /// поэтому перед созданием EnsureTabTipRunning.
    /// </summary>
    [ComImport]
    [Guid("4ce576fa-83dc-4f88-951c-9d0782b4e376")]
    private class UIHostNoLaunch
    {
    }
}
