using System.Collections.Generic;
using Siemens.Engineering.Compiler;

namespace TiaTool.Utilities
{
    /// <summary>
    /// Provides JSON formatting and conversion functionality
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Recursively converts compiler messages to a structured JSON-friendly format
        /// </summary>
        /// <param name="messages">Compiler messages to convert</param>
        /// <returns>Structured object list for JSON serialization</returns>
        public static List<object> GetMessagesAsJson(CompilerResultMessageComposition messages)
        {
            // Collection expressions need C# 12 or later; the project has to set a LangVersion
            // that allows them on .NET Framework 4.8.
            List<object> list = [];

            // Recurses through message.Messages, so output depth follows the compiler's message
            // tree and an empty composition gives an empty list.
            foreach (CompilerResultMessage message in messages)
            {
                // Skip messages without content and success messages
                if ((message.Path is null && message.Messages.Count == 0) || message.State.ToString() == "Success")
                {
                    // Entries in the Success state are dropped, so a clean compile serializes as
                    // an empty array.
                    continue;
                }

                // Create appropriate message structure based on content
                if (message.Messages.Count == 0)
                {
                    // Simple message without children
                    Dictionary<string, object> data = new()
                    {
                        { message.Path.ToString(), 
                          message.Description.ToString().Length > 0 
                              ? message.Description.ToString() 
                              : message.State.ToString() }
                    };
                    // A leaf becomes a single-key object such as { "<path>": "<description or
                    // state>" }; State is used when Description is empty.
                    list.Add(data);
                }
                else
                {
                    // Complex message with nested details; a message without a path keeps its
                    // children under an empty key
                    Dictionary<string, object> data = new()
                    {
                        { message.Path?.ToString() ?? string.Empty, 
                          message.Description.ToString().Length > 0 
                              ? message.Description.ToString() 
                              : message.State.ToString() },
                        { "detail", GetMessagesAsJson(message.Messages) }
                    };
                    // Children go under "detail". A path that is itself "detail" would collide
                    // with that key, and the dictionary initializer would throw.
                    list.Add(data);
                }
            }

            return list;
        }
    }
}
