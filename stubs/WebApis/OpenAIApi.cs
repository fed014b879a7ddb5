// Stand-in for OpenAI's chat completions API (POST /v1/chat/completions): not a language model;
// the reply counts the words of the last message and echoes it. Requests are kept under "openai".
using System.Text.Json.Nodes;

public static class OpenAIApi
{
    // OpenAI keys start with "sk-"; any other key is refused as OpenAI refuses an unknown one.
    private const string KeyPrefix = "sk-";
    private static int completions;

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            var auth = request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer " + KeyPrefix))
                return Error(401, "Incorrect API key provided.", "invalid_request_error", "invalid_api_key");

            JsonNode body;
            try { body = await JsonNode.ParseAsync(request.Body); }
            catch (Exception) { return Error(400, "We could not parse the JSON body of your request.", "invalid_request_error", null); }
            var model = (string)body?["model"];
            var prompt = (string)(body?["messages"] as JsonArray)?.LastOrDefault()?["content"];
            if (string.IsNullOrEmpty(model) || prompt == null)
                return Error(400, "You must provide a model and at least one message.", "invalid_request_error", null);

            var words = prompt.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
            var reply = $"{words} words: {prompt}";
            var replyWords = reply.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
            Received.Add("openai", new { model, prompt, reply });
            return Results.Json(new
            {
                id = "chatcmpl-" + Interlocked.Increment(ref completions),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model,
                usage = new { prompt_tokens = words, completion_tokens = replyWords, total_tokens = words + replyWords },
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
            });
        });
    }

    private static IResult Error(int status, string message, string type, string code) =>
        Results.Json(new { error = new { message, type, param = (string)null, code } }, statusCode: status);
}
