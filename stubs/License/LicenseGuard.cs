// Заглушка библиотеки лицензий DORVILOR.License (ключ продукта проверяет сервер лицензий
// производителя, которого здесь нет). Ведёт себя как сервер, у которого нет ключа для этой
// машины: ответ всегда «нет» (Allowed = false). Ничто не может это обойти.

namespace DORVILOR.License;

/// <summary>Итог проверки ключа.</summary>
public sealed record LicenseResult(bool Allowed, string Reason);

/// <summary>Проверка ключа одного продукта: разово (<see cref="CheckAsync"/>) или
/// постоянно, пока не отменят (<see cref="RunAsync"/>).</summary>
public sealed class LicenseGuard
{
    /// <summary>Как часто <see cref="RunAsync"/> перепроверяет ключ.</summary>
    private static readonly TimeSpan Period = TimeSpan.FromHours(1);

    private readonly string _product;

    private LicenseGuard(string product) => _product = product;

    public static LicenseGuard ForProduct(string product) => new(product);

    public Task<LicenseResult> CheckAsync() =>
        Task.FromResult(new LicenseResult(false, $"ключ продукта «{_product}» для этой машины не найден (404)"));

    /// <summary>Проверяет сразу и затем раз в час, каждый итог отдаёт в <paramref name="onResult"/>;
    /// заканчивается тихо при отмене.</summary>
    public async Task RunAsync(Action<LicenseResult> onResult, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                onResult(await CheckAsync().ConfigureAwait(false));
                await Task.Delay(Period, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
