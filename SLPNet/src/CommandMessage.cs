/*
 * Wraps a command name with its argument serialized to a JSON string. CommandResult pairs a
 * reply's error text with its typed data.
 */
using System;
using Gartabex;

namespace SLP.Net
{
    [Serializable]
    public class CommandMessage
    {
        public string Command { get; set; }

        public string Data { get; set; }

        public static CommandMessage Create<T>(string command, T data)
        {
            return new CommandMessage()
            {
                Command = command,
                Data = data.ToJson()
            };
        }
    }

    [Serializable]
    public class CommandResult<T>
    {
        public string Error { get; set; }

        public T Data { get; set; }
    }
}
