using System.Text.Json;
using Dorvilor.Baserow;
using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>The program's Baserow path (AgentIdSheet, AgentSheets → AgentBaserow → BaserowSheets) against the stand-in.</summary>
public class BaserowTests
{
    /// <summary>
    /// Single throws if the ID is missing or appears twice.
    /// </summary>
    private static async Task<Dictionary<string, string>> AgentRowAsync(string id) =>
        (await BaserowStandIn.RowsAsync("ID")).Single(r => r["ID"] == id);

    /// <summary>
    /// Sorted field names of each PATCH body, used to check which cells a write touched.
    /// </summary>
    private static List<string[]> PatchedFields() => BaserowStandIn.Patches
        .Select(b => JsonSerializer.Deserialize<Dictionary<string, string>>(b)!.Keys.Order().ToArray()).ToList();

    [Fact]
    public async Task AgentIdSheet_UpsertsTheAgentRow_AndHeartbeatPatchesOnlyTheTime()
    {
        var id = "test-" + Guid.NewGuid().ToString("N")[..8];
        using var sheet = new AgentIdSheet();
        var count = (await BaserowStandIn.RowsAsync("ID")).Count;

        Assert.True(await sheet.UpsertByIdAsync(id, "2025-01-01 10:00:00", "KASSA-1", "ivan", "Windows 10", "администратор", "1.2.3"));
        var row = await AgentRowAsync(id);
        // "№" is the next running number, one past the row count before the insert.
        Assert.Equal((count + 1).ToString(), row["№"]);
        Assert.Equal(["2025-01-01 10:00:00", "KASSA-1", "ivan", "Windows 10", "администратор", "1.2.3"],
            new[] { "Время", "Компьютер", "Пользователь", "ОС", "Права", "Версия" }.Select(f => row[f]));

        // The same data writes nothing; a new user patches that cell alone, the rest stays.
        BaserowStandIn.Patches.Clear();
        Assert.True(await sheet.UpsertByIdAsync(id, "2025-01-01 10:00:00", "KASSA-1", "ivan", "Windows 10", "администратор", "1.2.3"));
        Assert.Empty(BaserowStandIn.Patches);
        // Arguments left out (OS, rights, version) leave those cells as they were.
        Assert.True(await sheet.UpsertByIdAsync(id, "2025-01-01 10:00:00", "KASSA-1", "petr"));
        Assert.Equal([["Пользователь"]], PatchedFields());
        row = await AgentRowAsync(id);
        Assert.Equal(("petr", "Windows 10", (count + 1).ToString()), (row["Пользователь"], row["ОС"], row["№"]));

        BaserowStandIn.Patches.Clear();
        Assert.True(await sheet.TouchHeartbeatAsync(id, "2025-01-01 10:05:00", "KASSA-1", "petr"));
        Assert.Equal([["Время"]], PatchedFields());
        Assert.Equal("2025-01-01 10:05:00", (await AgentRowAsync(id))["Время"]);

        // Row deleted on the server: the PATCH gets 404 and the full upsert writes the row again.
        await BaserowStandIn.DeleteRowAsync("ID", long.Parse(row["id"]));
        // The count is taken again after the delete, because the rewritten row gets a fresh
        // number.
        count = (await BaserowStandIn.RowsAsync("ID")).Count;
        Assert.True(await sheet.TouchHeartbeatAsync(id, "2025-01-01 10:10:00", "KASSA-1", "petr"));
        row = await AgentRowAsync(id);
        Assert.Equal(("2025-01-01 10:10:00", "KASSA-1", "petr", (count + 1).ToString()),
            (row["Время"], row["Компьютер"], row["Пользователь"], row["№"]));
    }

    [Fact]
    public async Task AgentSheets_ReadsCommandRowsWithIds_AndWritesTheAddressedRow()
    {
        var machine = "KASSA-" + Guid.NewGuid().ToString("N")[..6];
        var ids = new List<long>();
        foreach (var command in new[] { "ping:1", "ping:2", "ping:3" })
            ids.Add(await WorkerRun.AddAsync(command, machine, "2025-01-01 10:00:00"));
        var sheets = new AgentSheets();

        var rows = (await sheets.ReadRowsAsync("MARS_Commands!A2:F"))!;
        // Rows from other tests share the sheet, so the check is anchored on ids[1] and assumes
        // its neighbours follow in insert order.
        var i = rows.FindIndex(r => r.Row == ids[1]);
        Assert.Equal(ids, rows.Skip(i - 1).Take(3).Select(r => r.Row));
        Assert.Equal(["2025-01-01 10:00:00", machine, "ping:2", "", "", ""], rows[i].Values);

        // As Worker addresses it: row i of the result is sheet row i + 2; a claim reads back what it wrote,
        // and the row keeps its number through the claim when MARS deletes the row above meanwhile.
        var rowNum = new SheetRow(i + 2, ids[1]);
        Assert.True(await sheets.UpdateCellAsync($"MARS_Commands!D{rowNum}", "seen:svc"));
        await BaserowStandIn.DeleteRowAsync("MARS_Commands", ids[0]);
        Assert.Equal("seen:svc", (await sheets.ReadRangeAsync($"MARS_Commands!D{rowNum}:D{rowNum}"))![0][0]);
        Assert.True(await sheets.UpdateCellAsync($"MARS_Commands!E{rowNum}", "готово"));
        var mine = (await BaserowStandIn.RowsAsync("MARS_Commands")).Where(r => r["Компьютер"] == machine).ToList();
        // The answer landed on ids[1], not on ids[2], which now stands at that number.
        Assert.Equal(["готово", ""], mine.Select(r => r.GetValueOrDefault("Ответ", "")));
        Assert.Equal(["seen:svc", ""], mine.Select(r => r.GetValueOrDefault("Отметка", "")));

        // The row itself deleted: the read-back is empty, not the row now standing at that number.
        await BaserowStandIn.DeleteRowAsync("MARS_Commands", ids[1]);
        // The read-back is empty here, where the position alone would have returned ids[2]'s
        // cells.
        Assert.Empty((await sheets.ReadRangeAsync($"MARS_Commands!D{rowNum}:D{rowNum}"))!);
    }

    [Fact]
    public async Task AgentSheets_SkipsASheetMissingFromTheConfig_WithAWarning()
    {
        var sheet = "Sheet" + Guid.NewGuid().ToString("N")[..6];
        var logged = new List<string>();
        // The lock guards the list in case the log event is raised from another thread.
        void OnLog(string entry) { lock (logged) logged.Add(entry); }
        LogService.Instance.LogWritten += OnLog;
        try
        {
            var sheets = new AgentSheets();
            Assert.Null(await sheets.ReadRowsAsync($"{sheet}!A2:F"));
            Assert.False(await sheets.UpdateCellAsync($"{sheet}!E2", "x"));
            // Exactly one warning is logged for the two calls on the unconfigured sheet.
            Assert.Single(logged, e => e.Contains($"Лист «{sheet}» не настроен в baserow.json"));
        }
        finally { LogService.Instance.LogWritten -= OnLog; }
    }

    [Fact]
    public async Task AgentIdSheet_TestConnection_ReportsTheCount_OrTheFailure()
    {
        using var sheet = new AgentIdSheet();
        var count = (await BaserowStandIn.RowsAsync("ID")).Count;
        var (ok, message) = await sheet.TestConnectionAsync();
        Assert.True(ok);
        Assert.Equal($"Подключено к серверу MARS ({BaserowStandIn.Url}). В листе «ID» машин: {count}.", message);

        // Unreachable is shared static state, so finally resets it for the other tests.
        BaserowStandIn.Unreachable = true;
        try
        {
            (ok, message) = await sheet.TestConnectionAsync();
            Assert.False(ok);
            Assert.StartsWith($"Сервер MARS недоступен ({BaserowStandIn.Url}): ", message);
        }
        finally { BaserowStandIn.Unreachable = false; }
    }
}
