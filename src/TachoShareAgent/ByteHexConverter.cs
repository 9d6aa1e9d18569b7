/*
 * Turns hexadecimal JSON strings into bytes during Newtonsoft.Json deserialization, while static
 * helpers parse and format hex text directly; writing through the converter itself is refused.
 */
using System;
using Newtonsoft.Json;

namespace TachoShareAgent
{
    public class ByteHexConverter : JsonConverter<byte>
    {
        public override void WriteJson(JsonWriter writer, byte value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override byte ReadJson(JsonReader reader, Type objectType, byte existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return Read((string)reader.Value);
        }

        /// <summary>
        /// Text that base-16 parsing rejects, such as "1G" or "100", returns 0 rather than
        /// throwing, while "ff" gives 255.
        /// </summary>
        public static byte Read(string input)
        {
            try
            {
                return Convert.ToByte(input, 16);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static string Write(byte input)
        {
            return String.Format("0x{0:X2}", input);
        }
    }
}
