/*
 * Gives project file parts JSON options that write enums as strings and convert Color4 values.
 * Output is indented. Each property access builds a new options object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Octopus.Colori.Core.Project;

public abstract class JsonFileContent {
    protected JsonSerializerOptions DefaultSerializerOptions => new() {
        WriteIndented = true,
        Converters = {
            new JsonStringEnumConverter(),
            new JsonColor4Converter()
        }
    };
    
    protected JsonSerializerOptions DefaultDeserializerOptions => new() {
        Converters = {
            new JsonStringEnumConverter(),
            new JsonColor4Converter()
        }
    };
}
