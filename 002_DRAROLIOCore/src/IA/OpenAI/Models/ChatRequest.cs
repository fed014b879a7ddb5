/*
 * Request body for a chat-completion call: one user message holding the prompt, serialized by
 * OpenAIService as JSON.
 */
using System.Collections.Generic;

namespace DRAROLIO.Core.IA.OpenAI.Models
{
    public class ChatRequest
    {
        public ChatRequest(string prompt) 
        {
            this.messages = new List<Message>()
            {
                new Message()
                {
                    content = prompt
                }
            };
        }

        /// <summary>
        /// Get-only, so every request uses this fixed model and callers cannot change it.
        /// </summary>
        public string model { get { return "gpt-3.5-turbo"; } }

        public List<Message> messages { get; set; }

        public class Message
        {
            /// <summary>
            /// Every message is sent with role "user".
            /// </summary>
            public string role { get { return "user"; } }
            public string content { get; set; }
        }
    }
}
