/*
 * Checks the product key through one lazily created guard, either once on demand or through the
 * guard's own loop. In both paths an allowed result becomes a refusal while the test flag file
 * sits next to the program, and the outcome is logged before it is returned or handed on.
 */
using System.IO;
using System.Threading;
using DORVILOR.License;

namespace Lanmerex.Services;

/// <summary>
/// Проверка ключа продукта DORVILOR.
///
///   dorvilor-404-test.flag рядом с программой — тестовая блокировка: если файл есть, считаем ключ отсутствующим.
/// </summary>
public static class LicenseCheck
{
    public const string Product = "Lanmerex";

    /// <summary>
    /// Resolved on every access, so creating or deleting the flag takes effect at the next check
    /// without a restart.
    /// </summary>
    private static string TestBlockFlag => Path.Combine(AppContext.BaseDirectory, "dorvilor-404-test.flag");

    /// <summary>Проверить ключ сейчас, один раз.</summary>
    public static async Task<LicenseResult> CheckNowAsync()
    {
        var result = await _guard.Value.CheckAsync().ConfigureAwait(false);
        if (result.Allowed && File.Exists(TestBlockFlag))
            result = result with { Allowed = false, Reason = "проверка: лежит " + TestBlockFlag };
        LogService.Instance.Info("Ключ DORVILOR (перепроверка): "
            + (result.Allowed ? "есть" : "НЕТ (404)") + " — " + result.Reason);
        return result;
    }

    public static Task RunAsync(Action<LicenseResult> onResult, CancellationToken ct)
    {
        return _guard.Value.RunAsync(result =>
        {
            if (result.Allowed && File.Exists(TestBlockFlag))
                result = result with { Allowed = false, Reason = "проверка: лежит " + TestBlockFlag };
            LogService.Instance.Info("Ключ DORVILOR: "
                + (result.Allowed ? "есть" : "НЕТ (404)") + " — " + result.Reason);
            onResult(result);
        }, ct);
    }

    /// <summary>
    /// Built on first use by either method, so both methods share one guard for the product.
    /// </summary>
    private static readonly Lazy<LicenseGuard> _guard =
        new(() => LicenseGuard.ForProduct(Product));
}
