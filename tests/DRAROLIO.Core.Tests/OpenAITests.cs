/*
 * Sends a chat prompt through OpenAIService and checks the reply text, the prompt token count and
 * the model in the recorded request. It then checks the messages for a null key and for a key the
 * service rejects, after which no request has been recorded.
 */
using System;
using System.Threading.Tasks;
using DRAROLIO.Core.IA.OpenAI;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class OpenAITests
    {
        public OpenAITests()
        {
            TestSettings.Apply();
            // Clearing the openai record keeps requests from other tests out of the asserts on
            // received requests.
            WebApisReceived.Clear("openai");
        }

        [Fact]
        public async Task SendRequestChat_ReturnsTheReply()
        {
            var response = await new OpenAIService("sk-pruebas").SendRequestChat("Cuantos dias tiene una semana");

            // The stand-in answers with the prompt's word count and the prompt.
            Assert.Equal("5 words: Cuantos dias tiene una semana", response.MessageChat);
            Assert.Equal(5, response.usage.prompt_tokens);
            var received = WebApisReceived.Of("openai");
            // The request names gpt-3.5-turbo as the model.
            Assert.Equal("gpt-3.5-turbo", (string)received[0]["model"]);
        }

        [Fact]
        public async Task SendRequestChat_RejectsAMissingOrInvalidKey()
        {
            // A null key is refused with its own message before anything is recorded.
            var missing = await Assert.ThrowsAsync<Exception>(() => new OpenAIService(null).SendRequestChat("hola"));
            Assert.StartsWith("No se ha proporcionado una API key válida", missing.Message);
            var invalid = await Assert.ThrowsAsync<Exception>(() => new OpenAIService("clave-vencida").SendRequestChat("hola"));
            Assert.Equal("La API Key registrada actualmente no es válida.", invalid.Message);
            Assert.Empty(WebApisReceived.Of("openai"));
        }
    }
}
