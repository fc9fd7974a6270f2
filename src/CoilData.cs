/*
 * One boolean point at an address, read and written as JSON address/value pairs.
 */
using System.Text.Json.Serialization;

namespace ModbusSimulator
{
    public class CoilData
    {
        [JsonPropertyName("address")]
        public int Address { get; set; }

        [JsonPropertyName("value")]
        public bool Value { get; set; }
    }
}
