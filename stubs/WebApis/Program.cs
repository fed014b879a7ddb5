// Stand-in web APIs for the outside services that DRAROLIO.Core calls and that can't be had here
// (mail, OpenAI, public holidays, SMS gateways, payment gateways, Azure sign-in). Not the real
// services: each endpoint checks what the real one would refuse, computes its answer from the
// request, and keeps what it accepted so that a test can read it at GET /_received/{service}.
// test.sh starts it on http://127.0.0.1:5080 and https://localhost:443 (Kestrel's certificate
// comes from its settings: Kestrel__Certificates__Default__Path / __Password).
using System.Collections.Concurrent;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapGet("/_received/{service}", (string service) => Received.Of(service));
app.MapDelete("/_received/{service}", (string service) => { Received.Clear(service); return Results.NoContent(); });

MailApi.Map(app);
OpenAIApi.Map(app);
HolidaysApi.Map(app);
SmsApi.Map(app);
app.Run();

/// <summary>What each stand-in service accepted, in order, by service name.</summary>
public static class Received
{
    private static readonly ConcurrentDictionary<string, List<object>> store = new(StringComparer.OrdinalIgnoreCase);

    public static void Add(string service, object item)
    {
        var list = store.GetOrAdd(service, _ => new List<object>());
        lock (list) list.Add(item);
    }

    public static object[] Of(string service)
    {
        if (!store.TryGetValue(service, out var list)) return Array.Empty<object>();
        lock (list) return list.ToArray();
    }

    public static void Clear(string service) => store.TryRemove(service, out _);
}
