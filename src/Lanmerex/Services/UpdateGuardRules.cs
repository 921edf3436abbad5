using System.IO;

namespace Lanmerex.Services;

/// <summary>
/// Решения страховки самообновления, чистой логикой без Windows API.
/// </summary>
public static class UpdateGuardRules
{
    /// <summary>Через сколько после постановки срабатывает задача страховки.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromMinutes(15);

    /// <summary>Имя задачи планировщика.</summary>
    public const string TaskName = "DORVILOR ID Update Guard";

    /// <summary>Ключ запуска агента в режиме страховки.</summary>
    public const string Switch = "--update-guard";

    /// <summary>
    /// Сравнивает продуктовые версии без учёта различий в количестве
    /// разделителей: «1.0.18.0» и «1.0.18» — один и тот же 1.0.18.0.
    /// Неразбираемые версии равны только при совпадении строк.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        // null is treated as an empty string.
        a = (a ?? "").Trim();
        b = (b ?? "").Trim();

        // Both strings must parse. Otherwise only an exact string match counts as equal.
        if (System.Version.TryParse(a, out var va) && System.Version.TryParse(b, out var vb))
            return Normalize(va).CompareTo(Normalize(vb));

        // Unequal strings give 1 in either argument order. Decide and ShouldClearOnStartup then
        // read the current version as newer.
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
    }

    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// Оставлять ли лежащий на диске установщик как «прежний».
    /// Как previous-setup.exe годится только установщик ровно той версии, что работает:
    /// установщик другой версии в резервную копию не попадает.
    /// </summary>
    public static bool ShouldKeepAsPrevious(string existingSetupVersion, string currentAgentVersion) =>
        !string.IsNullOrWhiteSpace(existingSetupVersion) &&
        !string.IsNullOrWhiteSpace(currentAgentVersion) &&
        CompareVersions(existingSetupVersion, currentAgentVersion) == 0;

    /// <summary>
    /// Снимать ли страховку при старте обычного агента.
    ///
    /// Страховка старше <see cref="MaxAge"/> снимается всегда. Для модуля ККТ агент не меняется,
    /// и сравнивать нечего — снимается, если процесс запущен позже постановки страховки.
    /// Для самообновления агента — если версия выросла.
    /// </summary>
    public static bool ShouldClearOnStartup(State? state, string currentVersion, DateTime processStartUtc, DateTime nowUtc)
    {
        if (state is null)
            return false;

        // The age check comes before the kind check. A state older than 2 days is cleared whatever
        // the version.
        if (nowUtc - state.StartedUtc > MaxAge)
            return true;

        // Module installs keep the agent version, so a restart after arming stands in for success.
        if (string.Equals(state.Kind, "kktmodule", StringComparison.OrdinalIgnoreCase))
            return processStartUtc > state.StartedUtc;

        // For example, FromVersion 1.0.18 and current 1.0.19 give true. An equal version keeps the
        // guard.
        return CompareVersions(currentVersion, state.FromVersion) > 0;
    }

    /// <summary>
    /// Решение по результату ожидания: версию даёт текущий запуск агента.
    /// </summary>
    public static Outcome Decide(State? state, string currentVersion)
    {
        if (state is null)
            return Outcome.NoState;
        if (string.Equals(state.Kind, "kktmodule", StringComparison.OrdinalIgnoreCase))
            return Outcome.ModuleCheck;
        // An equal or lower version counts as NotUpdated. This covers an install that rolled back
        // to an older build.
        return CompareVersions(currentVersion, state.FromVersion) <= 0
            ? Outcome.NotUpdated
            : Outcome.Updated;
    }

    /// <summary>
    /// Сценарий cmd для задачи страховки: если агент на месте, запускает его с ключом страховки;
    /// иначе возвращает службе автозапуск, запускает её, при наличии запускает прежний
    /// установщик и удаляет задачу.
    /// </summary>
    public static string BuildScript(string system32, string agentExe, string previousSetup, string serviceName,
        DateTime createdLocal)
    {
        var sc = Path.Combine(system32, "sc.exe");
        var schtasks = Path.Combine(system32, "schtasks.exe");

        var s = new System.Text.StringBuilder();
        // cmd scripts use CRLF line endings.
        s.Append("@echo off\r\n");
        s.Append("rem DORVILOR ID Update Guard: страховка самообновления агента DORVILOR ID.\r\n");
        // createdLocal appears only in this rem line.
        s.Append($"rem Создана {createdLocal:yyyy-MM-dd HH:mm}; запускается планировщиком под SYSTEM.\r\n");
        // When the agent exists, it does the checks itself in guard mode, and its exit code
        // becomes the script's: a bare exit /b keeps it (%errorlevel% inside the block would be
        // expanded before the agent runs).
        s.Append($"if exist \"{agentExe}\" (\r\n");
        s.Append($"  \"{agentExe}\" {Switch}\r\n");
        s.Append($"  exit /b\r\n");
        s.Append(")\r\n");
        s.Append("rem Агента нет — установка оборвалась. Возвращаем службу.\r\n");
        s.Append($"\"{sc}\" config {serviceName} start= auto\r\n");
        s.Append($"\"{sc}\" failure {serviceName} reset= 3600 actions= restart/5000/restart/15000/restart/60000\r\n");
        s.Append($"\"{sc}\" failureflag {serviceName} 1\r\n");
        s.Append($"\"{sc}\" start {serviceName}\r\n");
        // The previous installer is run with /S only if one was kept and the file still exists
        // when the task fires.
        if (!string.IsNullOrEmpty(previousSetup))
            s.Append($"if exist \"{previousSetup}\" \"{previousSetup}\" /S\r\n");
        // The task deletes itself as the last step of the fallback.
        s.Append($"\"{schtasks}\" /Delete /TN \"{TaskName}\" /F\r\n");

        return s.ToString();
    }

    /// <summary>Старше этого — брошена без следа, снимается.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(2);

    /// <summary>Результат проверки страховки.</summary>
    public enum Outcome
    {
        NoState,
        Updated,
        NotUpdated,
        ModuleCheck,
    }

    /// <summary>Состояние, сохраняемое при постановке страховки.</summary>
    public sealed record State(string Kind, string FromVersion, string ToVersion, DateTime StartedUtc,
        string PreviousSetup = "");
}
