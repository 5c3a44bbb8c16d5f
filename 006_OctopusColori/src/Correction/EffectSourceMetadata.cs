/*
 * Parses the metadata JSON that comes with an effect's GPU source into a title, a kernel entry
 * point name and a list of user controls. The top-level keys are looked up exactly as "title",
 * "kernel" and "controls", and title and kernel are kept only when they are JSON strings. Each
 * element of the controls array becomes a slider, colour picker or choice according to its class.
 * Elements without a class, with another class, or with a null id or label add no control.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Controls;

namespace Octopus.Colori.Correction 
{
    public struct EffectSourceMetadata
    {
        /// <summary>
        /// Stays null when the JSON has no string title.
        /// </summary>
        public string Title { get; private set; } = null;
        /// <summary>
        /// Name of the kernel function, read from the "kernel" key; when it is null,
        /// EffectCache.ProgramForSource refuses to build a program.
        /// </summary>
        public string EntryPoint { get; private set; } = null;
        public IReadOnlyList<IControl> Controls { get; private set; }

        public EffectSourceMetadata(string json)
        {
            // The options allow trailing commas and numbers written as strings. A JSON null
            // document gives a null dictionary, which the null checks below handle, and malformed
            // JSON throws here.
            var deserialized = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, new JsonSerializerOptions() {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
                NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
            });

            // For a missing key, GetValueOrDefault returns a default JsonElement whose kind is
            // Undefined, so the string check rejects it.
            if (deserialized?.GetValueOrDefault("title") is JsonElement title && title.ValueKind == JsonValueKind.String)
            {
                Title = title.GetString();
            }

            if (deserialized?.GetValueOrDefault("kernel") is JsonElement kernel && kernel.ValueKind == JsonValueKind.String)
            {
                EntryPoint = kernel.GetString();
            }

            var controls = new List<IControl>();
                
            if (deserialized is not null && deserialized.TryGetValue("controls", out var jsonControls) && jsonControls.ValueKind == JsonValueKind.Array)
            {
                foreach (var jsonControl in jsonControls.EnumerateArray())
                {
                    if (jsonControl.TryGetProperty("class", out JsonElement jsonClass))
                    {
                        // Once a control has a class, id and label are required: GetProperty
                        // throws if either is missing, which aborts parsing of the whole metadata.
                        var jsonId = jsonControl.GetProperty("id");
                        var jsonLabel = jsonControl.GetProperty("label");

                        if (jsonId.GetString() is string id && (jsonLabel.GetString() is string label))
                        {
                            var @class = jsonClass.GetString();

                            if (@class == "slider")
                            {
                                // Sliders require min, max and default as JSON numbers; GetDouble
                                // throws on any other kind, and every value is narrowed to float.
                                var jsonMin = jsonControl.GetProperty("min");
                                var jsonMax = jsonControl.GetProperty("max");
                                var jsonDefaultValue = jsonControl.GetProperty("default");

                                // Is initial value present and of suitable type?
                                if (jsonControl.TryGetProperty("initial", out var jsonInitialValue) && jsonInitialValue.ValueKind == JsonValueKind.Number && jsonInitialValue.TryGetDouble(out var initialValue))
                                {
                                    // A numeric initial value is passed alongside the default;
                                    // otherwise the overload without an initial value is used.
                                    controls.Add(new Slider(
                                        id,
                                        label,
                                        (float)jsonMin.GetDouble(),
                                        (float)jsonMax.GetDouble(),
                                        (float)initialValue,
                                        (float)jsonDefaultValue.GetDouble()
                                    ));
                                }
                                else
                                {
                                    controls.Add(new Slider(
                                        id,
                                        label,
                                        (float)jsonMin.GetDouble(),
                                        (float)jsonMax.GetDouble(),
                                        (float)jsonDefaultValue.GetDouble()
                                    ));
                                }
                            }
                            else if (@class == "color")
                            {
                                // The default must be a string; when Hex.Parse gives null, white
                                // is used instead.
                                var defaultValue = Octopus.Colori.Core.Maths.Color.Hex.Parse(jsonControl.GetProperty("default").GetString());

                                // The kind of the initial value isn't checked here, and a string
                                // that doesn't parse as hex falls back to white.
                                if (jsonControl.TryGetProperty("initial", out var jsonInitialValue))
                                {
                                    controls.Add(new ColorPicker(
                                        id,
                                        label,
                                        Octopus.Colori.Core.Maths.Color.Hex.Parse(jsonInitialValue.GetString()) ?? OpenTK.Mathematics.Color4.White,
                                        defaultValue ?? OpenTK.Mathematics.Color4.White
                                    ));
                                }
                                else
                                {
                                    controls.Add(new ColorPicker(
                                        id,
                                        label,
                                        defaultValue ?? OpenTK.Mathematics.Color4.White
                                    ));
                                }
                            }
                            else if (@class == "choice")
                            {
                                // The options must be a JSON array of strings, and default is read
                                // as an Int32.
                                var options = JsonSerializer.Deserialize<string[]>(jsonControl.GetProperty("options"));
                                var defaultValue = jsonControl.GetProperty("default").GetInt32();

                                // The initial value is used only when it is a number that fits in
                                // an Int32.
                                if (jsonControl.TryGetProperty("initial", out var jsonInitialValue) && jsonInitialValue.ValueKind == JsonValueKind.Number && jsonInitialValue.TryGetInt32(out var initialValue))
                                {
                                    controls.Add(new Choice(id, label, options, initialValue, defaultValue));
                                }
                                else
                                {
                                    controls.Add(new Choice(id, label, options, defaultValue));
                                }
                            }

                        }
                    }
                }
            }

            // Always assigned here, so after this constructor Controls is an empty list rather
            // than null when there are no controls.
            Controls = controls;
        }
    }

}
