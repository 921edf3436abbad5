using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace BaserowServer;

/// <summary>
/// Stands in for a Baserow server (its REST API for table rows, the subset Lanmerex uses). Rows live
/// in memory and get in only through the API. The tables and the token come from a file in the
/// format of Lanmerex's baserow.json (<c>--config path</c>, default baserow.json): the keys of
/// "tables" name the tables, their numbers are the table ids in the URLs; "url" is not read here
/// (the address is <c>--urls</c>). Every request needs <c>Authorization: Token &lt;token&gt;</c> (else 401)
/// and <c>user_field_names=true</c>: fields are known only by name. Unknown table or row: 404.
/// </summary>
public static class StandIn
{
    private sealed class Table
    {
        public readonly List<JsonObject> Rows = new();
        public long NextId = 1;
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All));
        var config = JsonNode.Parse(File.ReadAllText(builder.Configuration["config"] ?? "baserow.json"))!;
        var token = "Token " + (string?)config["token"];
        var tables = config["tables"]!.AsObject().ToDictionary(t => (long)t.Value!, _ => new Table());
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Headers.Authorization != token)
                await Fail(401, "ERROR_INVALID_ACCESS_TOKEN", "The provided token is invalid.").ExecuteAsync(ctx);
            else if (ctx.Request.Query["user_field_names"] != "true")
                await Fail(400, "ERROR_USER_FIELD_NAMES_REQUIRED", "This stand-in knows fields only by name: add user_field_names=true.").ExecuteAsync(ctx);
            else
                await next();
        });

        var rows = app.MapGroup("/api/database/rows/table/{table:long}");
        rows.MapGet("/", (HttpRequest request, long table, int? page, int? size) => WithTable(table, t =>
        {
            int p = Math.Max(page ?? 1, 1), s = Math.Clamp(size ?? 100, 1, 200);
            string Link(int n) => $"{request.Scheme}://{request.Host}{request.Path}?page={n}&size={s}&user_field_names=true";
            return Results.Json(new
            {
                count = t.Rows.Count,
                next = p * s < t.Rows.Count ? Link(p + 1) : null,
                previous = p > 1 ? Link(p - 1) : null,
                results = t.Rows.Skip((p - 1) * s).Take(s).ToList()
            });
        }));
        rows.MapPost("/", (long table, JsonObject body) => WithTable(table, t =>
        {
            var id = t.NextId++;
            var row = new JsonObject { ["id"] = id, ["order"] = $"{id}.00000000000000000000" };
            Set(row, body);
            t.Rows.Add(row);
            return Results.Json(row);
        }));
        rows.MapPatch("/{row:long}/", (long table, long row, JsonObject body) => WithRow(table, row, (_, r) =>
        {
            Set(r, body);
            return Results.Json(r);
        }));
        rows.MapDelete("/{row:long}/", (long table, long row) => WithRow(table, row, (t, r) =>
        {
            t.Rows.Remove(r);
            return Results.NoContent();
        }));
        return app;

        IResult WithTable(long table, Func<Table, IResult> action)
        {
            if (!tables.TryGetValue(table, out var t))
                return Fail(404, "ERROR_TABLE_DOES_NOT_EXIST", $"The table {table} does not exist.");
            // One lock per table: requests come from several threads at once.
            lock (t) return action(t);
        }

        IResult WithRow(long table, long row, Func<Table, JsonObject, IResult> action) => WithTable(table, t =>
            t.Rows.FirstOrDefault(r => (long)r["id"]! == row) is { } found
                ? action(t, found)
                : Fail(404, "ERROR_ROW_DOES_NOT_EXIST", $"The row {row} does not exist."));
    }

    private static void Set(JsonObject row, JsonObject body)
    {
        foreach (var (field, value) in body)
            if (field is not ("id" or "order"))
                row[field] = value?.DeepClone();
    }

    private static IResult Fail(int status, string error, string detail) =>
        Results.Json(new { error, detail }, statusCode: status);
}
