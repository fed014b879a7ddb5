// Stand-in for the AligNet (PayMe) VPOS2 gateway: the payment form post and the operation query
// (operationAcquirer/consulte); not the real service. An operation stays pending until a test
// settles it at POST /alignet/_settle/{idCommerce}/{operationNumber}.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

public static class AligNetApi
{
    class Operation
    {
        public string AcquirerId, Amount, CurrencyCode;
        public Settlement Settlement;
        public DateTime? Date;
    }

    // Operations by commerce and operation number.
    static readonly ConcurrentDictionary<string, Operation> operations = new();

    public static void Map(WebApplication app)
    {
        // Signature key of each commerce: AligNet__Commerces__<idCommerce>.
        var keys = app.Configuration.GetSection("AligNet:Commerces");

        // The browser's post of the payment form; its purchaseVerification signs the purchase.
        app.MapPost("/VPOS2/faces/pages/startPayme.xhtml", (HttpRequest http) =>
        {
            var form = http.Form;
            string acquirer = form["acquirerId"], commerce = form["idCommerce"], number = form["purchaseOperationNumber"],
                amount = form["purchaseAmount"], currency = form["purchaseCurrencyCode"];
            var key = keys[commerce ?? ""];
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(number)
                || Sha512(acquirer + commerce + number + amount + currency + key) != form["purchaseVerification"])
                return Results.Text("Transacción rechazada: purchaseVerification incorrecto", statusCode: 400);
            operations[commerce + "/" + number] = new Operation { AcquirerId = acquirer, Amount = amount, CurrencyCode = currency };
            Received.Add("alignet", form.ToDictionary(f => f.Key, f => f.Value.ToString()));
            // The real startPayme page answers with an HTML payment form for the payer's card.
            // This stub only records the operation and returns a line of plain text.
            return Results.Text($"Operación {number} registrada");
        });

        app.MapPost("/VPOS2/rest/operationAcquirer/consulte", (JsonObject body) =>
        {
            string acquirer = (string)body["idAcquirer"], commerce = (string)body["idCommerce"], number = (string)body["operationNumber"];
            var key = keys[commerce ?? ""];
            if (string.IsNullOrEmpty(key) || Sha512(acquirer + commerce + number + key) != (string)body["purchaseVerification"])
                return Results.Json(new { errorCode = "401", errorMessage = "purchaseVerification incorrecto" }, statusCode: 401);
            if (!operations.TryGetValue(commerce + "/" + number, out var op) || op.AcquirerId != acquirer)
                return Results.Json(new { errorCode = "2", errorMessage = "Order is not registered" });
            var s = op.Settlement;
            var status = s?.Status.ToLowerInvariant();
            return Results.Json(new
            {
                errorCode = status switch { "approved" => "00", "rejected" => "05", "failed" => "04", _ => "" },
                errorMessage = status switch { "approved" => "Autorizada", "rejected" => "Denegada", "failed" => "Operación fallida", _ => "" },
                answerMessage = s == null ? "Operación pendiente" : null,
                result = s == null ? "1" : status == "approved" ? "3" : "2",
                authorizationCode = status == "approved" ? s.Authorization : null,
                brand = s?.Franchise,
                cardType = s?.Franchise,
                txDateTime = op.Date?.ToString("yyyyMMddHHmmss"),
                acquirerId = acquirer,
                idCommerce = commerce,
                purchaseOperationNumber = number,
                purchaseAmount = op.Amount,
                purchaseCurrencyCode = op.CurrencyCode
            });
        });

        // Test-only: the payer's attempt on a pending operation.
        app.MapPost("/alignet/_settle/{commerce}/{number}", (string commerce, string number, Settlement settlement) =>
        {
            if (settlement.Status?.ToLowerInvariant() is not ("approved" or "rejected" or "failed"))
                return Results.BadRequest("status: approved, rejected o failed");
            if (!operations.TryGetValue(commerce + "/" + number, out var op) || op.Settlement != null)
                return Results.NotFound();
            op.Date = DateTime.Now;
            op.Settlement = settlement;
            return Results.Ok();
        });
    }

    static string Sha512(string text) => Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
