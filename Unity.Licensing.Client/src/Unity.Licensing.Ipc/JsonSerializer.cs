/*
 * Turns IPC messages into JSON bytes and back. Deserialize reads the MessageType property and
 * builds the message class of that name from Unity.Licensing.Ipc.Messages (any case); an unknown
 * or missing type gives a plain Message, so the handler can answer 501 or 400. Bytes that are not
 * a JSON object throw. Type names are never taken from the payload beyond that namespace.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Unity.Licensing.Ipc
{
    public interface ISerializer
    {
        byte[] Serialize(object message);
        object Deserialize(byte[] bytes, int offset, int count);
    }

    public class JsonSerializer : ISerializer
    {
        public Encoding Encoding { get; set; } = IpcConst.ByteEncoding;

        public byte[] Serialize(object message)
        {
            return Encoding.GetBytes(JsonConvert.SerializeObject(message));
        }

        public object Deserialize(byte[] bytes, int offset, int count)
        {
            var json = JObject.Parse(Encoding.GetString(bytes, offset, count));
            var messageType = (string)json.GetValue(nameof(Messages.Message.MessageType), StringComparison.OrdinalIgnoreCase);
            var type = string.IsNullOrWhiteSpace(messageType) ? null
                : typeof(Messages.Message).Assembly.GetType(typeof(Messages.Message).Namespace + "." + messageType.Trim(), false, true);

            return json.ToObject(type != null && typeof(Messages.Message).IsAssignableFrom(type) ? type : typeof(Messages.Message));
        }
    }
}
