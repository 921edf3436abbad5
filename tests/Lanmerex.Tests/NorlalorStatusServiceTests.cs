using System.Net;
using System.Text;
using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

public class NorlalorStatusServiceTests
{
    /// <summary>
    /// Names are looked up by id; component 2 has an empty ru text and falls back to en.
    /// </summary>
    private const string Config = """
        {"rootComponents":[{"id":1,"text":{"ru":"Касса","en":"Cash"}},{"id":2,"text":{"ru":"","en":"Delivery"}}],
         "eventStatuses":[{"id":1,"text":{"ru":"Расследуем"}}],
         "severityLevels":[{"id":1,"text":{"ru":"Критичный"}}]}
        """;

    // One open Russian incident of the chosen business and five that each fail one rule.
    private const string State = """
        {"events":[
         {"id":10,"eventType":1,"eventStatus":1,"severityLevel":1,"title":{"ru":"Не печатаются чеки"},
          "countryIds":[643],"businessIds":[0],"rootComponentIds":[1,2,99],"completedAt":null},
         {"id":11,"eventType":1,"countryIds":[643],"businessIds":[0],"completedAt":"2024-01-01T10:00:00Z"},
         {"id":12,"eventType":1,"countryIds":[398],"businessIds":[0]},
         {"id":13,"eventType":1,"countryIds":[643],"businessIds":[2]},
         {"id":14,"eventType":2,"countryIds":[643],"businessIds":[0]},
         {"id":"15","eventType":1,"countryIds":[643],"businessIds":[0]}]}
        """;

    [Fact]
    public async Task RefreshAsync_KeepsOpenIncidentsOfChosenBusinessesInRussia_AndReportsStateWithoutEvents()
    {
        var files = new Dictionary<string, string> { ["/config.json"] = Config, ["/state.json"] = State };
        using var site = new Site(files);
        using var service = new NorlalorStatusService
        {
            SiteUrl = site.Url,
            Businesses = new HashSet<int> { NorlalorBusiness.NorlalorPizza },
        };

        Assert.True(await service.RefreshAsync());
        var incident = Assert.Single(service.Active);
        Assert.Equal(10, incident.Id);
        Assert.Equal("Не печатаются чеки", incident.Title);
        // Unknown component 99 is skipped; component 2 shows its en name.
        Assert.Equal("Касса, Delivery", incident.ComponentsText);
        Assert.Equal("Расследуем", incident.StatusText);
        Assert.Equal("Критичный", incident.SeverityText);
        Assert.Null(service.LastError);

        // A state without an events list fails the refresh but keeps the last good incidents.
        files["/state.json"] = "{}";
        Assert.False(await service.RefreshAsync());
        Assert.Equal("В state.json нет списка событий", service.LastError);
        Assert.Equal(10, Assert.Single(service.Active).Id);
    }

    /// <summary>The status site on 127.0.0.1: serves the given files, 404 for the rest.</summary>
    private sealed class Site : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public Site(Dictionary<string, string> files)
        {
            Url = BaserowStandIn.FreeUrl();
            // An HttpListener prefix must end in a slash.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The serve loop runs in the background; closing the listener makes GetContextAsync
            // throw, which ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    // Only the path is matched, so a query string does not affect the lookup.
                    var found = files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body);
                    ctx.Response.StatusCode = found ? 200 : 404;
                    var bytes = Encoding.UTF8.GetBytes(body ?? "");
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
