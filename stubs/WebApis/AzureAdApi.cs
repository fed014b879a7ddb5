// Stand-in for Azure AD's OAuth2 token endpoint (v1), client-credentials grant only: it issues a
// bearer token to the one client id and secret it knows (settings AzureAd:ClientId and
// AzureAd:ClientSecret) and refuses any other. Served on https, as sign-in authorities must be.
using System.Security.Cryptography;

public static class AzureAdApi
{
    public static void Map(WebApplication app)
    {
        string clientId = app.Configuration["AzureAd:ClientId"];
        string clientSecret = app.Configuration["AzureAd:ClientSecret"];

        app.MapPost("/{tenant}/oauth2/token", async (string tenant, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials")
                return Results.Json(new { error = "unsupported_grant_type", error_description = "Only the client_credentials grant is supported." }, statusCode: 400);
            if (string.IsNullOrEmpty(clientId) || form["client_id"] != clientId || form["client_secret"] != clientSecret)
                return Results.Json(new { error = "invalid_client", error_description = "Invalid client secret provided for client '" + form["client_id"] + "'." }, statusCode: 401);

            string resource = form["resource"];
            Received.Add("azuread", new { tenant, clientId, resource });
            return Results.Json(new
            {
                token_type = "Bearer",
                access_token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                expires_in = 3600,
                resource
            });
        });
    }
}
