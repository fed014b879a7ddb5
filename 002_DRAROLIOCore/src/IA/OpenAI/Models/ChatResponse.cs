/*
 * Deserialized shape of a chat-completion reply, with token usage, the returned choices and a
 * shortcut to the first answer text.
 */
using System.Collections.Generic;
using System.Linq;
using static DRAROLIO.Core.IA.OpenAI.Models.ChatRequest;

namespace DRAROLIO.Core.IA.OpenAI.Models
{
    public class ChatResponse
    {

        public string id { get; set; }
        public int created { get; set; }
        public string model { get; set; }

        public Usage usage { get; set; }

        public class Usage
        {
            public int prompt_tokens { get; set; }
            public int completion_tokens { get; set; }
            public int total_tokens { get; set; }
        }

        public List<Choices> choices { get; set; }

        public string MessageChat
        {
            get
            {
                // Gives the first choice's message content; when choices is null or empty it
                // returns an empty string rather than null.
                return choices?.FirstOrDefault()?.message.content ?? string.Empty;
            }
        }

        public class Choices
        {
            public Message message { get; set; }
            public string finish_reason { get; set; }
            public int index { get; set; }
        }

        public int Id_request { get; set; }
    }
}
