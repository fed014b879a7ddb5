// Stand-in for the SMS gateways Inalambria, Masivian, Altiria, Gamanet and Elibom: each checks the
// credentials and fields the gateway needs, keeps every message it accepted (number and text, under
// the gateway's name) and answers in the gateway's shape.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Accepts any Basic user and password that are both non-empty, and any non-empty Masivian, Altiria
/// and Gamanet credentials, where the real gateways check them against an account. No message
/// reaches a phone.
/// </summary>
public static class SmsApi
{
    private static int ids;
    // Inalambria's sends by transaction number or bulk id, for the state query.
    private static readonly ConcurrentDictionary<string, string[]> inalambriaSends = new();
    // Altiria's credit by login: each message sent spends one.
    private static readonly ConcurrentDictionary<string, int> altiriaCredit = new();
    /// <summary>
    /// Each login starts with this fixed credit of 1000 messages. A real Altiria account has only
    /// the credit bought for it.
    /// </summary>
    private const int AltiriaInitialCredit = 1000;

    public static void Map(WebApplication app)
    {
        // Inalambria: one text to "-"-separated numbers, or a JSON array of destinations whose
        // fields fill the text's @{Name} placeholders.
        app.MapPost("/MTMessage", async (HttpRequest request) =>
        {
            if (BasicUser(request) == null) return Results.Unauthorized();
            var body = await ParseJson(request);
            var text = (string)body?["text"];
            var destinations = (string)body?["destinations"];
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(destinations))
                return Results.BadRequest(new { Success = "false", Error = "text and destinations are required" });
            var sent = new List<(string Phone, string Text)>();
            if (destinations.TrimStart().StartsWith("["))
            {
                JsonArray list;
                try { list = JsonNode.Parse(destinations).AsArray(); }
                catch (Exception) { return Results.BadRequest(new { Success = "false", Error = "destinations is not a JSON array" }); }
                foreach (var d in list)
                {
                    var fields = d.AsObject();
                    var filled = Regex.Replace(text, @"@\{(\w+)\}", m => fields[m.Groups[1].Value]?.ToString() ?? m.Value);
                    sent.Add((fields["PhoneNumber"]?.ToString(), filled));
                }
            }
            else
            {
                sent.AddRange(destinations.Split('-').Select(p => (p, text)));
            }
            if (sent.Any(s => !IsPhone(s.Phone)))
                return Results.BadRequest(new { Success = "false", Error = "invalid destination number" });
            var transaction = Interlocked.Increment(ref ids).ToString();
            Keep("inalambria", transaction, sent);
            return Results.Json(new { Success = "true", Status = "ACCEPTED", MessageText = $"{sent.Count} messages accepted", TransactionNumber = transaction });
        });

        app.MapPost("/MTMessage/massive", async (HttpRequest request) =>
        {
            if (BasicUser(request) == null) return Results.Unauthorized();
            var body = await ParseJson(request);
            var messages = body?["messages"] as JsonArray;
            var bulkId = (string)body?["bulkId"];
            if (messages == null || messages.Count == 0 || string.IsNullOrEmpty(bulkId))
                return Results.BadRequest(new { Success = "false", Error = "messages and bulkId are required" });
            var sent = messages.SelectMany(m => (m["destinations"] as JsonArray ?? new JsonArray())
                .Select(d => ((string)d["to"], (string)m["text"]))).ToList();
            if (sent.Count == 0 || sent.Any(s => !IsPhone(s.Item1) || string.IsNullOrEmpty(s.Item2)))
                return Results.BadRequest(new { Success = "false", Error = "every message needs a destination number and a text" });
            Keep("inalambria", bulkId, sent);
            return Results.Json(new { Success = "true", Status = "ACCEPTED", MessageText = $"{sent.Count} messages accepted", TransactionNumber = bulkId });
        });

        app.MapGet("/MTMessage", (HttpRequest request, string idrequest) =>
        {
            if (BasicUser(request) == null) return Results.Unauthorized();
            if (idrequest == null || !inalambriaSends.TryGetValue(idrequest, out var phones)) return Results.NotFound();
            // Every number is reported DELIVERED whatever was sent, where Inalambria reports each
            // message's actual state.
            return Results.Json(phones.Select(p => new { PhoneNumber = p, State = "DELIVERED", StateDescription = "Delivered to handset" }));
        });

        // Masivian: one message a request, answered by a one-line XML document.
        app.MapGet("/SmsHandlers/sendhandler.ashx", (string action, string username, string password, string recipient, string messagedata) =>
        {
            string Answer(int code, string status) =>
                $"<?xml version=\"1.0\" encoding=\"utf-8\"?><sendmessageresponse><recipient>{recipient}</recipient><statuscode>{code}</statuscode><statusmessage>{status}</statusmessage></sendmessageresponse>";
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return Results.Content(Answer(-1, "Invalid credentials"), "text/xml", statusCode: 401);
            if (action != "sendmessage" || !IsPhone(recipient) || string.IsNullOrEmpty(messagedata))
                return Results.Content(Answer(-2, "Invalid parameters"), "text/xml", statusCode: 400);
            Keep("masivian", null, new[] { (recipient, messagedata) });
            return Results.Content(Answer(0, "Message accepted for delivery"), "text/xml");
        });

        // Altiria: form commands sendsms (one "dest" field a number) and getcredit; answers plain
        // text lines "OK ..." or "ERROR errNum:NNN" (error numbers are this stand-in's own).
        app.MapPost("/api/http", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string login = form["login"];
            if (string.IsNullOrEmpty(form["domainId"]) || string.IsNullOrEmpty(login) || string.IsNullOrEmpty(form["passwd"]))
                return Results.Text("ERROR errNum:020\n");
            var credit = altiriaCredit.GetOrAdd(login, AltiriaInitialCredit);
            switch ((string)form["cmd"])
            {
                case "getcredit":
                    Received.Add("altiria", new { cmd = "getcredit", login });
                    return Results.Text($"OK credit(0):{credit}\n");
                case "sendsms":
                    var dests = form["dest"].ToArray();
                    string msg = form["msg"];
                    if (dests.Length == 0 || dests.Any(d => !IsPhone(d)) || string.IsNullOrEmpty(msg))
                        return Results.Text("ERROR errNum:015\n");
                    if (dests.Length > credit) return Results.Text("ERROR errNum:019\n");
                    altiriaCredit.AddOrUpdate(login, AltiriaInitialCredit - dests.Length, (_, c) => c - dests.Length);
                    Keep("altiria", null, dests.Select(d => (d, msg)));
                    return Results.Text(string.Concat(dests.Select(d => $"OK dest:{d}\n")));
                default:
                    return Results.Text("ERROR errNum:001\n");
            }
        });

        // Gamanet: one number a request.
        app.MapPost("/smssend", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (string.IsNullOrEmpty(form["apikey"]) || string.IsNullOrEmpty(form["apicard"]))
                return Results.Json(new { failure = "true", uniqueid = (string)null, description = "Credenciales inválidas", message = "error" }, statusCode: 401);
            string number = form["smsnumber"], text = form["smstext"];
            if (!IsPhone(number) || string.IsNullOrEmpty(text))
                return Results.Json(new { failure = "true", uniqueid = (string)null, description = "Número o mensaje inválido", message = "error" }, statusCode: 400);
            var uniqueid = "GN" + Interlocked.Increment(ref ids).ToString("D8");
            Keep("gamanet", uniqueid, new[] { (number, text) });
            return Results.Json(new { failure = "false", uniqueid, description = "Mensaje enviado", message = "success" });
        });

        // Elibom: POST /messages {destination: "n1,n2", text} with Basic user:apikey.
        app.MapPost("/messages", async (HttpRequest request) =>
        {
            if (BasicUser(request) == null) return Results.Json(new { error = "Unauthorized" }, statusCode: 401);
            var body = await ParseJson(request);
            var destination = (string)body?["destination"];
            var text = (string)body?["text"];
            var phones = (destination ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (phones.Length == 0 || phones.Any(p => !IsPhone(p)) || string.IsNullOrEmpty(text))
                return Results.Json(new { error = "Bad request: destination and text are required" }, statusCode: 400);
            var deliveryToken = Interlocked.Increment(ref ids).ToString();
            Keep("elibom", deliveryToken, phones.Select(p => (p, text)));
            return Results.Json(new { deliveryToken });
        });
    }

    private static void Keep(string gateway, string id, IEnumerable<(string Phone, string Text)> sent)
    {
        var list = sent.ToList();
        foreach (var s in list) Received.Add(gateway, new { id, phone = s.Phone, text = s.Text });
        if (gateway == "inalambria") inalambriaSends[id] = list.Select(s => s.Phone).ToArray();
    }

    private static bool IsPhone(string value) => !string.IsNullOrEmpty(value) && value.All(char.IsDigit);

    // The user of a Basic authorization "user:password" with both parts present, else null.
    private static string BasicUser(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Basic ")) return null;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':', 2);
            return pair.Length == 2 && pair[0].Length > 0 && pair[1].Length > 0 ? pair[0] : null;
        }
        catch (FormatException) { return null; }
    }

    private static async Task<JsonNode> ParseJson(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body); }
        catch (JsonException) { return null; }
    }
}
