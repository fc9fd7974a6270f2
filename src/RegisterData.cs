/*
 * One unsigned 16-bit register value at an address, stored as JSON address/value pairs.
 */
using System.Text.Json.Serialization;

namespace ModbusSimulator
{
    public class RegisterData
    {
        [JsonPropertyName("address")]
        public int Address { get; set; }

        [JsonPropertyName("value")]
        public ushort Value { get; set; }
    }
}
