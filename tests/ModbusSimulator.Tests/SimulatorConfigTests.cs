/*
 * Checks that a hand-written config round-trips through System.Text.Json. It is deserialized and
 * its values asserted, then reserialized with indentation and its property names and order
 * checked. Finally it is deserialized again and asserted once more.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace ModbusSimulator.Tests
{
    public class SimulatorConfigTests
    {
        /// <summary>
        /// The lists have uneven lengths and include 65535, the largest ushort, so register values
        /// at the upper bound must survive the round trip.
        /// </summary>
        private const string ConfigJson = @"{
  ""ip"": ""127.0.0.1"",
  ""port"": 1502,
  ""defaultPointCount"": 8,
  ""coils"": [ { ""address"": 0, ""value"": true }, { ""address"": 7, ""value"": false } ],
  ""discreteInputs"": [ { ""address"": 1, ""value"": false }, { ""address"": 3, ""value"": true } ],
  ""inputRegisters"": [ { ""address"": 2, ""value"": 10 }, { ""address"": 4, ""value"": 65535 } ],
  ""holdingRegisters"": [ { ""address"": 5, ""value"": 100 }, { ""address"": 9, ""value"": 0 }, { ""address"": 10, ""value"": 1234 } ]
}";

        [Fact]
        public void HandWrittenConfigLoadsAndSavesInTheSameFormat()
        {
            // Deserialized and serialized the way LoadConfig and SaveConfig call JsonSerializer.
            var cfg = JsonSerializer.Deserialize<SimulatorConfig>(ConfigJson)!;
            AssertPoints(cfg);

            var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
            using (var doc = JsonDocument.Parse(json))
            {
                // Serialized names must follow the property declaration order and use the
                // JsonPropertyName values rather than C# names such as IP.
                Assert.Equal(
                    new[] { "ip", "port", "defaultPointCount", "coils", "discreteInputs", "inputRegisters", "holdingRegisters" },
                    doc.RootElement.EnumerateObject().Select(p => p.Name));
                // Only the first coil's nested names are checked, which covers the shape of a
                // point object.
                Assert.Equal(
                    new[] { "address", "value" },
                    doc.RootElement.GetProperty("coils")[0].EnumerateObject().Select(p => p.Name));
            }
            // Reading the written JSON back shows that the saved form loads to the same values.
            AssertPoints(JsonSerializer.Deserialize<SimulatorConfig>(json)!);
        }

        private static void AssertPoints(SimulatorConfig cfg)
        {
            Assert.Equal("127.0.0.1", cfg.IP);
            Assert.Equal(1502, cfg.Port);
            Assert.Equal(8, cfg.DefaultPointCount);
            // The tuples compare address and value in list order, so reordered or dropped points
            // fail the test.
            Assert.Equal(new[] { (0, true), (7, false) }, cfg.Coils.Select(c => (c.Address, c.Value)));
            Assert.Equal(new[] { (1, false), (3, true) }, cfg.DiscreteInputs.Select(d => (d.Address, d.Value)));
            Assert.Equal(new[] { (2, (ushort)10), (4, (ushort)65535) }, cfg.InputRegisters.Select(r => (r.Address, r.Value)));
            Assert.Equal(new[] { (5, (ushort)100), (9, (ushort)0), (10, (ushort)1234) }, cfg.HoldingRegisters.Select(r => (r.Address, r.Value)));
        }
    }
}
