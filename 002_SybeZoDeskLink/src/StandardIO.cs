using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;

namespace SybeZo.DeskLink
{
    /// <summary>
    /// Native messaging framing: every message, in and out, is a 4-byte little-endian length
    /// followed by that many bytes of UTF-8 JSON.
    /// </summary>
    static class StandardIO
    {
        public static Stream Input = Console.OpenStandardInput();
        public static Stream Output = Console.OpenStandardOutput();

        /// <summary>
        /// Returns null on empty input (end of stream or a zero length) and throws
        /// SerializationException when the frame is cut short or its JSON does not deserialize.
        /// </summary>
        public static T Read<T>() where T : class
        {
            var header = ReadBytes(4);
            if (header.Length == 0)
            {
                return null;
            }

            if (header.Length < 4)
            {
                throw new SerializationException("The message length is incomplete");
            }

            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length == 0)
            {
                return null;
            }

            if (length < 0)
            {
                throw new SerializationException("The message length is invalid");
            }

            var body = ReadBytes(length);
            if (body.Length < length)
            {
                throw new SerializationException("The message is shorter than its length");
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body));
            }
            catch (JsonException e)
            {
                throw new SerializationException(e.Message, e);
            }
        }

        public static void Write(string message)
        {
            var body = Encoding.UTF8.GetBytes(message);
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
            Output.Write(header, 0, header.Length);
            Output.Write(body, 0, body.Length);
            Output.Flush();
        }

        static byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = Input.Read(buffer, read, count - read);
                if (n == 0)
                {
                    break;
                }

                read += n;
            }

            return read == count ? buffer : buffer[..read];
        }
    }
}
