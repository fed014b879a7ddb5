// Stand-in for SendGrid's v3 mail send API (POST /v3/mail/send): checks the key and the body as
// SendGrid would, and keeps each personalization as a delivered message under "sendgrid".
using System.Text.Json.Nodes;

public static class MailApi
{
    // SendGrid keys have the form SG.<id>.<secret>; any other key is refused.
    private const string KeyPrefix = "SG.";
    private const int MaxRecipients = 1000;
    private static int requests;

    public static void Map(WebApplication app)
    {
        app.MapPost("/v3/mail/send", async (HttpRequest request) =>
        {
            var auth = request.Headers.Authorization.ToString();
            // Any key that starts with SG. passes, whatever follows. SendGrid checks that the key
            // itself exists and has mail send access.
            if (!auth.StartsWith("Bearer " + KeyPrefix))
                return Error(401, "The provided authorization grant is invalid, expired, or revoked", null);

            JsonNode body;
            try { body = await JsonNode.ParseAsync(request.Body); }
            catch (Exception) { return Error(400, "Bad Request", null); }

            var from = body?["from"]?["email"]?.GetValue<string>();
            var personalizations = body?["personalizations"] as JsonArray;
            var contents = body?["content"] as JsonArray;
            if (string.IsNullOrEmpty(from))
                return Error(400, "The from object must be provided for every email send.", "from");
            if (personalizations == null || personalizations.Count == 0)
                return Error(400, "The personalizations field is required and must have at least one personalization.", "personalizations");
            if (contents == null || contents.Count == 0)
                return Error(400, "Unless a valid template_id is provided, the content parameter is required.", "content");
            // SendGrid refuses a personalization that has no to address. Here such a
            // personalization passes and counts only its cc and bcc addresses.
            var recipients = personalizations.Sum(p => Addresses(p["to"]).Length + Addresses(p["cc"]).Length + Addresses(p["bcc"]).Length);
            if (recipients > MaxRecipients)
                return Error(400, $"The total number of recipients must be no more than {MaxRecipients}.", "personalizations");

            var messageId = "msg-" + Interlocked.Increment(ref requests);
            var attachments = (body["attachments"] as JsonArray ?? new JsonArray()).Select(a => new
            {
                filename = (string)a["filename"],
                type = (string)a["type"],
                size = Convert.FromBase64String((string)a["content"] ?? "").Length,
            }).ToArray();
            foreach (var p in personalizations)
            {
                var substitutions = (p["substitutions"] as JsonObject ?? new JsonObject())
                    .Select(s => (s.Key, Value: (string)s.Value ?? "")).ToList();
                string Apply(string text) => substitutions.Aggregate(text ?? "", (t, s) => t.Replace(s.Key, s.Value));
                // Personalization custom args are added to the message's, replacing the same keys.
                var customArgs = new Dictionary<string, string>();
                foreach (var source in new[] { body["custom_args"], p["custom_args"] })
                    foreach (var arg in source as JsonObject ?? new JsonObject())
                        customArgs[arg.Key] = (string)arg.Value;
                Received.Add("sendgrid", new
                {
                    messageId,
                    from,
                    to = Addresses(p["to"]),
                    cc = Addresses(p["cc"]),
                    subject = Apply((string)p["subject"] ?? (string)body["subject"]),
                    contents = contents.Select(c => new { type = (string)c["type"], value = Apply((string)c["value"]) }).ToArray(),
                    customArgs,
                    attachments,
                });
            }
            // SendGrid also sends an X-Message-Id header with its 202. This stub sends none, and
            // its msg- id appears only in the recorded messages.
            return Results.Text("", statusCode: 202);
        });
    }

    private static string[] Addresses(JsonNode list) =>
        (list as JsonArray ?? new JsonArray()).Select(a => (string)a["email"]).ToArray();

    // SendGrid's error shape: {"errors":[{"message":..,"field":..,"help":..}]}.
    private static IResult Error(int status, string message, string field) =>
        Results.Json(new { errors = new[] { new { message, field, help = (string)null } } }, statusCode: status);
}
