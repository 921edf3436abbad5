using System.Runtime.InteropServices;
using System.Text;

namespace Lanmerex.Services;

/// <summary>
/// Кодировка, в которой консольные утилиты Windows (chkdsk и др.) пишут в перенаправленный вывод:
/// кодовая страница консоли системы (OEM, на русской Windows — 866).
/// </summary>
public static class ConsoleEncoding
{
    [DllImport("kernel32.dll")]
    private static extern uint GetOEMCP();

    /// <summary>Кодировка вывода консольных утилит; вне Windows — UTF-8.</summary>
    public static Encoding Oem { get; } = Resolve();

    private static Encoding Resolve()
    {
        try
        {
            // Страницы 866/437 и прочие не входят в .NET по умолчанию — их даёт провайдер кодовых страниц.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding((int)GetOEMCP());
        }
        catch (Exception)
        {
            // Нет kernel32 (не Windows) или страница неизвестна.
            return Encoding.UTF8;
        }
    }
}
