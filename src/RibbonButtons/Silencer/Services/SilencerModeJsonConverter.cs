/*
 * Reads and writes SilencerMode values in JSON. Reading accepts several spellings and plain
 * numbers, so files with other names for the same modes still load. Anything it does not recognise
 * becomes Off. Writing always emits one of three upper-case strings.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlnoRex.RibbonButtons.Silencer.Contracts;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    internal sealed class SilencerModeJsonConverter : JsonConverter<SilencerMode>
    {
        public override SilencerMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // String matching ignores case, so "off", "Off" and "OFF" all give Off.
            if (reader.TokenType == JsonTokenType.String)
            {
                // A JSON null string becomes empty, matches no name and ends as Off.
                var value = reader.GetString() ?? string.Empty;
                if (value.Equals("OFF", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("Off", StringComparison.OrdinalIgnoreCase))
                {
                    return SilencerMode.Off;
                }

                if (value.Equals("ON", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("On", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("Active", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("AutoClick", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("Resolve", StringComparison.OrdinalIgnoreCase))
                {
                    return SilencerMode.On;
                }

                if (value.Equals("Discovery", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("Discover", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("DryRun", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("ResearchOnly", StringComparison.OrdinalIgnoreCase))
                {
                    return SilencerMode.Discovery;
                }
            }

            // Numbers map by range: 0 or less is Off, 1 is Discovery, 2 or more is On. A number
            // outside Int32 range, such as 1.5 or 3000000000, fails TryGetInt32 and ends as Off.
            if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var numericValue))
            {
                return numericValue switch
                {
                    <= 0 => SilencerMode.Off,
                    1 => SilencerMode.Discovery,
                    _ => SilencerMode.On
                };
            }

            // Unknown strings, booleans, nulls and any other token all read as Off.
            return SilencerMode.Off;
        }

        public override void Write(Utf8JsonWriter writer, SilencerMode value, JsonSerializerOptions options)
        {
            // Values outside the three known members are written as "OFF".
            writer.WriteStringValue(value switch
            {
                SilencerMode.Discovery => "DISCOVERY",
                SilencerMode.On => "ON",
                _ => "OFF"
            });
        }
    }
}
