/*
 * Holds an effect's source code, its API and a JSON metadata string, and edits that metadata in
 * place. GetSHA1 hashes the source, the metadata and the API name into a hex string, which stays
 * cached until a metadata edit clears it. Title edits and per-control default or initial values
 * are written by reparsing the whole JSON, changing one field and serializing it again. Failures
 * are traced and reported as false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Octopus.Colori.Core.Maths.Color;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Correction;

/// <summary>
/// As a struct, the Modify methods change only the copy they are called on, so an edited value must
/// be stored back by the caller.
/// </summary>
public struct EffectSource
{
    public Api Api { get; private set; }
    public string Source { get; private set; }
    public string Metadata { get; private set; }

    /// <summary>
    /// Set lazily by GetSHA1 and cleared whenever the metadata is edited.
    /// </summary>
    private string? CachedSHA1;

    public EffectSource(Api api, string source, string metadata)
    {
        CachedSHA1 = null;

        Api = api;
        Source = source;
        Metadata = metadata;
    }

    public EffectSourceMetadata ParseMetadata()
    {
        return new EffectSourceMetadata(Metadata);
    }

    public override int GetHashCode()
    {
        // XOR of the three member hashes; it ignores the cached SHA1.
        return Source.GetHashCode() ^ Metadata.GetHashCode() ^ Api.GetHashCode();
    }

    public string GetSHA1()
    {
        if (CachedSHA1 == null)
        {
            // Joined without separators, in the order source, metadata, then the API's string
            // form.
            byte[] bytes = Encoding.UTF8.GetBytes(Source + Metadata + Api.ToString());
            CachedSHA1 = Convert.ToHexString(SHA1.HashData(bytes));
        }

        return CachedSHA1;
    }

    public bool ModifyMetadataTitle(string title)
    {
        try
        {
            // A root that is not a JSON object throws when indexed; this is caught and the method
            // returns false. A literal null root also returns false.
            var metadataJson = JsonNode.Parse(Metadata);
            if (metadataJson != null)
            {
                metadataJson["title"] = title;

                Metadata = metadataJson.ToJsonString();
                // Clearing the cache makes the next GetSHA1 hash the new metadata.
                CachedSHA1 = null;
                return true;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Failed to modify effect source metadata title: {ex}");
        }

        return false;
    }
    
    public bool ModifyMetadataControlDefaults(IReadOnlyList<IControl> controls)
    {
        return ModifyMetadataControlValues(controls, "default");
    }

    public bool ModifyMetadataControlInitials(IReadOnlyList<IControl> controls)
    {
        return ModifyMetadataControlValues(controls, "initial");
    }
    
    /// <summary>
    /// Tries every control even after a failure and returns false if any control with a non-null
    /// value could not be written. Null values are skipped without counting as failures, and an
    /// empty list returns true.
    /// </summary>
    private bool ModifyMetadataControlValues(IReadOnlyList<IControl> controls, string key)
    {
        var result = true;

        foreach (var control in controls)
        {
            var value = control.GetValue();
            if (value != null && !ModifyMetadataControlValue(control.Id, value, key))
            {
                result = false;
            }
        }

        return result;
    }

    private bool ModifyMetadataControlValue(string controlId, object value, string key)
    {
        try
        {
            // Reparses for each control, so n controls parse and serialize the JSON n times.
            var metadataJson = JsonNode.Parse(Metadata);
            if (metadataJson != null && metadataJson["controls"] is JsonArray controlsJson)
            {
                // Takes the first entry in the top-level "controls" array whose "id" string equals
                // the control id. When no entry matches, the method returns false without a
                // warning.
                var controlJson = controlsJson.FirstOrDefault(c => c?["id"]?.GetValue<string>() == controlId);
                if (controlJson != null)
                {
                    JsonValue? jsonValue = null;

                    // Only these class and value pairs are written: slider with float, color with
                    // Color4 stored as a hex string, and choice with int. Any other pair leaves
                    // jsonValue null and falls through to the warning.
                    switch (controlJson["class"]?.GetValue<string>())
                    {
                        case "slider" when value is float floatValue:
                        {
                            jsonValue = JsonValue.Create(floatValue);

                            break;
                        }

                        case "color" when value is OpenTK.Mathematics.Color4 colorValue:
                        {
                            jsonValue = JsonValue.Create(Hex.ToHex(colorValue, true));

                            break;
                        }
                        
                        case "choice" when value is int intValue:
                        {
                            jsonValue = JsonValue.Create(intValue);

                            break;
                        }
                    }

                    if (jsonValue != null)
                    {
                        // The key is "default" or "initial" from the public wrappers, and it
                        // overwrites any existing value.
                        controlJson[key] = jsonValue;


                        Metadata = metadataJson.ToJsonString();
                        CachedSHA1 = null;
                        return true;
                    }
                    
                    Trace.TraceWarning($"Unsupported control class or default value type for control '{controlId}' when modifying effect source metadata: {controlJson["class"]?.GetValue<string>()}");
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Failed to modify effect source metadata control default value: {ex}");
        }

        return false;
    }
}
