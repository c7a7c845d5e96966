using System.Text.Json;
using System.Text.Json.Serialization;
using FunctionalProgramming;

namespace TaskManager.Application;

/// <summary>
/// Writes an FList as a JSON array and reads the array back in the same order.
/// </summary>
public sealed class FListJsonConverter<T> : JsonConverter<FList<T>>
{
    public override FList<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        JsonSerializer.Deserialize<T[]>(ref reader, options)!.ToFList();

    public override void Write(Utf8JsonWriter writer, FList<T> value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value.ToArray(), options);
}
