// Stand-in for the PlaceToPay gateways (web checkout sessions and the IVR gateway query): not the
// real service. A session stays pending until a test settles it at POST /placetopay/_settle/{requestId}.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>How a test settles a payment on a stand-in gateway: approved, rejected or failed.</summary>
public record Settlement(string Status, string Franchise, string Bin, string Authorization);

/// <summary>
/// Serves PlaceToPay's session and gateway-query calls from in-memory sessions only. Unlike the
/// real gateway, no payer can pay here: a payment exists only once a test posts to the _settle
/// endpoint.
/// </summary>
public static class PlaceToPayApi
{
    class Session
    {
        public int RequestId;
        public JsonNode Request;
        public string Status = "PENDING";
        public JsonObject Attempt;
    }

    static readonly ConcurrentDictionary<int, Session> sessions = new();
    // Settled attempts by internalReference, which the IVR gateway query looks up.
    static readonly ConcurrentDictionary<string, Session> attempts = new();
    static int lastRequestId = 5000, lastReference = 900000;

    public static void Map(WebApplication app)
    {
        // Secret of each login (PlaceToPay__Secrets__<login>), and the IVR gateway's own pair.
        var config = app.Configuration;

        app.MapPost("/placetopay/api/session", (JsonObject body, HttpRequest http) =>
        {
            if (!Authenticated(body["auth"], login => config[$"PlaceToPay:Secrets:{login}"], SHA256.HashData))
                return Failed(401, "401", "Autenticación fallida 101");
            var payment = body["payment"];
            if (string.IsNullOrEmpty((string)payment?["reference"]) || ((decimal?)payment["amount"]?["total"] ?? 0) <= 0
                || string.IsNullOrEmpty((string)body["returnUrl"]))
                return Failed(400, "XN", "La petición es incorrecta: referencia, monto o returnUrl");
            body.Remove("auth");
            var session = new Session { RequestId = Interlocked.Increment(ref lastRequestId), Request = body };
            sessions[session.RequestId] = session;
            Received.Add("placetopay", body);
            return Results.Json(new
            {
                status = Status("OK", "PC", "La petición se ha procesado correctamente"),
                requestId = session.RequestId,
                processUrl = $"{http.Scheme}://{http.Host}/placetopay/spa/session/{session.RequestId}"
            });
        });

        // The process URL gives only a line of text with the session's status, where PlaceToPay's
        // own process URL opens the checkout page on which the payer pays.
        app.MapGet("/placetopay/spa/session/{id:int}", (int id) =>
            sessions.TryGetValue(id, out var s) ? Results.Text($"Sesión {id}: {s.Status}") : Results.NotFound());

        app.MapPost("/placetopay/api/session/{id:int}", (int id, JsonObject body) =>
        {
            if (!Authenticated(body["auth"], login => config[$"PlaceToPay:Secrets:{login}"], SHA256.HashData))
                return Failed(401, "401", "Autenticación fallida 101");
            if (!sessions.TryGetValue(id, out var session))
                return Failed(404, "XN", $"La sesión {id} no existe");
            return Results.Json(new
            {
                requestId = id,
                status = Status(session.Status, session.Attempt == null ? "PT" : (string)session.Attempt["status"]["reason"],
                    session.Attempt == null ? "La petición se encuentra pendiente" : (string)session.Attempt["status"]["message"]),
                request = session.Request,
                payment = session.Attempt == null ? null : new JsonArray(session.Attempt.DeepClone())
            });
        });

        app.MapPost("/placetopay/gateway/query", (JsonObject body) =>
        {
            if (!Authenticated(body["auth"], login => login == config["PlaceToPay:IvrLogin"] ? config["PlaceToPay:IvrTranKey"] : null, SHA1.HashData))
                return Failed(401, "401", "Autenticación fallida 101");
            if (!attempts.TryGetValue((string)body["internalReference"] ?? "", out var session))
                return Failed(404, "XN", $"La transacción {body["internalReference"]} no existe");
            var attempt = session.Attempt;
            return Results.Json(new
            {
                requestId = session.RequestId.ToString(),
                status = attempt["status"].DeepClone(),
                request = session.Request,
                amount = new { conversion = attempt["amount"].DeepClone(), currency = (string)attempt["amount"]["to"]["currency"], total = (decimal)attempt["amount"]["to"]["total"] },
                franchise = (string)attempt["franchise"],
                issuerName = (string)attempt["issuerName"],
                authorization = (string)attempt["authorization"],
                internalReference = attempt["internalReference"].ToString(),
                reference = (string)attempt["reference"],
                paymentMethod = (string)attempt["paymentMethod"]
            });
        });

        // Test-only: the payer's attempt on a pending session.
        app.MapPost("/placetopay/_settle/{id:int}", (int id, Settlement settlement) =>
        {
            var status = settlement.Status?.ToUpperInvariant();
            if (status is not ("APPROVED" or "REJECTED" or "FAILED"))
                return Results.BadRequest("status: approved, rejected o failed");
            if (!sessions.TryGetValue(id, out var session) || session.Status != "PENDING")
                return Results.NotFound();
            var amount = session.Request["payment"]["amount"];
            var reference = Interlocked.Increment(ref lastReference);
            session.Attempt = new JsonObject
            {
                ["status"] = Status(status, status == "APPROVED" ? "00" : status == "REJECTED" ? "05" : "XA",
                    status == "APPROVED" ? "Aprobada" : status == "REJECTED" ? "Rechazada" : "Fallida"),
                ["internalReference"] = reference,
                ["paymentMethod"] = settlement.Franchise?.ToLowerInvariant(),
                ["paymentMethodName"] = settlement.Franchise,
                ["issuerName"] = null,
                ["amount"] = new JsonObject { ["from"] = amount.DeepClone(), ["to"] = amount.DeepClone(), ["factor"] = 1 },
                ["authorization"] = status == "APPROVED" ? settlement.Authorization : null,
                ["reference"] = (string)session.Request["payment"]["reference"],
                ["receipt"] = reference.ToString(),
                ["franchise"] = settlement.Franchise,
                ["refunded"] = false,
                ["processorFields"] = new JsonArray(new JsonObject { ["keyword"] = "bin", ["value"] = settlement.Bin, ["displayOn"] = "none" })
            };
            session.Status = status;
            attempts[reference.ToString()] = session;
            return Results.Json(session.Attempt);
        });
    }

    /// <summary>
    /// The auth block: tranKey = Base64(hash(nonce + seed + secret)), the nonce sent in Base64
    /// and the seed no more than five minutes away from now.
    /// </summary>
    static bool Authenticated(JsonNode auth, Func<string, string> secretOf, Func<byte[], byte[]> hash)
    {
        var secret = secretOf((string)auth?["login"] ?? "");
        if (string.IsNullOrEmpty(secret) || !DateTimeOffset.TryParse((string)auth["seed"], out var seed)
            || Math.Abs((DateTimeOffset.UtcNow - seed).TotalMinutes) > 5)
            return false;
        try
        {
            var nonce = Encoding.UTF8.GetString(Convert.FromBase64String((string)auth["nonce"] ?? ""));
            return Convert.ToBase64String(hash(Encoding.UTF8.GetBytes(nonce + (string)auth["seed"] + secret))) == (string)auth["tranKey"];
        }
        catch (FormatException)
        {
            return false;
        }
    }

    static JsonObject Status(string status, string reason, string message) => new()
    {
        ["status"] = status, ["reason"] = reason, ["message"] = message, ["date"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz")
    };

    static IResult Failed(int code, string reason, string message) =>
        Results.Json(new { status = Status("FAILED", reason, message) }, statusCode: code);
}
