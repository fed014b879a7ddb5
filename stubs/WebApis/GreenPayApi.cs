// Stand-in for the GreenPay gateway (payment orders and transactions/get): not the real service.
// An order stays pending until a test settles it at POST /greenpay/_settle/{merchantId}/{orderReference}.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

public static class GreenPayApi
{
    class Order
    {
        public JsonObject Request;
        public string State = "pending";
        public Settlement Settlement;
        public string ReferenceNumber;
        public DateTimeOffset? Date;
    }

    // Orders by merchant and orderReference; a new order with the same reference replaces the old.
    static readonly ConcurrentDictionary<string, Order> orders = new();
    static int lastReference = 700000;

    public static void Map(WebApplication app)
    {
        // Secret of each merchant: GreenPay__Merchants__<merchantId>.
        var merchants = app.Configuration.GetSection("GreenPay:Merchants");

        app.MapPost("/greenpay", (JsonObject body) =>
        {
            var merchant = (string)body["merchantId"] ?? "";
            if (string.IsNullOrEmpty(merchants[merchant]) || merchants[merchant] != (string)body["secret"])
                return Results.Json(new { code = 401, message = "Invalid secret or merchantId" }, statusCode: 401);
            if (string.IsNullOrEmpty((string)body["terminal"]) || string.IsNullOrEmpty((string)body["orderReference"])
                || ((decimal?)body["amount"] ?? 0) <= 0 || string.IsNullOrEmpty((string)body["currency"]))
                return Results.Json(new { code = 400, message = "terminal, orderReference, amount and currency are required" }, statusCode: 400);
            body.Remove("secret");
            orders[merchant + "/" + body["orderReference"]] = new Order { Request = body };
            Received.Add("greenpay", body);
            return Results.Json(new { session = Guid.NewGuid().ToString("N"), token = Guid.NewGuid().ToString("N") });
        });

        // Any session gets this text, including one that was never issued. The real GreenPay form
        // is a card entry page.
        app.MapGet("/greenpay/form/{session}", (string session) => Results.Text($"Formulario de pago {session}"));

        app.MapPost("/greenpay/transactions/get", (JsonObject body) =>
        {
            var merchant = (string)body["merchantId"] ?? "";
            if (string.IsNullOrEmpty(merchants[merchant]))
                return Results.Json(new { code = 401, message = "Invalid merchantId" }, statusCode: 401);
            if (!orders.TryGetValue(merchant + "/" + body["referenceNumber"], out var order))
                return Results.Json(new { code = 404, message = $"Transaction {body["referenceNumber"]} not found" }, statusCode: 404);
            var s = order.Settlement;
            var bin = s?.Bin;
            return Results.Json(new
            {
                code = 200,
                status = order.State,
                result = new
                {
                    amount = (decimal?)order.Request["amount"],
                    date = order.Date,
                    referenceNumber = order.ReferenceNumber,
                    retrievalNumber = order.ReferenceNumber,
                    authorizationID = order.State == "approved" ? s.Authorization : null,
                    state = order.State,
                    creditCardBin = bin,
                    cardNumber = string.IsNullOrEmpty(bin) ? null : bin + "******",
                    transactionError = order.State == "not approved" ? "Transacción denegada por el emisor" : null
                },
                errors = order.State == "FAIL" ? new[] { "Error de comunicación con el emisor" } : Array.Empty<string>()
            });
        });

        // Test-only: the payer's attempt on a pending order.
        app.MapPost("/greenpay/_settle/{merchant}/{reference}", (string merchant, string reference, Settlement settlement) =>
        {
            var state = settlement.Status?.ToLowerInvariant() switch
            {
                "approved" => "approved", "rejected" => "not approved", "failed" => "FAIL", _ => null
            };
            if (state == null)
                return Results.BadRequest("status: approved, rejected o failed");
            if (!orders.TryGetValue(merchant + "/" + reference, out var order) || order.State != "pending")
                return Results.NotFound();
            order.Settlement = settlement;
            order.ReferenceNumber = Interlocked.Increment(ref lastReference).ToString();
            order.Date = DateTimeOffset.Now;
            order.State = state;
            return Results.Ok();
        });
    }
}
