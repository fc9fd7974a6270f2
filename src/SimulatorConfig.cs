/*
 * Gathers the simulator endpoint, a default point count and four address/value point lists into
 * one JSON settings object. Property initializers supply the defaults, which stay in place when a
 * JSON key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ModbusSimulator
{
    public class SimulatorConfig
    {
        [JsonPropertyName("ip")]
        public string IP { get; set; } = "127.0.0.1";

        [JsonPropertyName("port")]
        public int Port { get; set; } = 502;

        [JsonPropertyName("defaultPointCount")]
        public int DefaultPointCount { get; set; } = 20;

        /// <summary>
        /// Coils and discrete inputs share CoilData, and both register lists share RegisterData.
        /// </summary>
        [JsonPropertyName("coils")]
        public List<CoilData> Coils { get; set; } = new List<CoilData>();

        [JsonPropertyName("discreteInputs")]
        public List<CoilData> DiscreteInputs { get; set; } = new List<CoilData>();

        [JsonPropertyName("inputRegisters")]
        public List<RegisterData> InputRegisters { get; set; } = new List<RegisterData>();

        [JsonPropertyName("holdingRegisters")]
        public List<RegisterData> HoldingRegisters { get; set; } = new List<RegisterData>();
    }
}
