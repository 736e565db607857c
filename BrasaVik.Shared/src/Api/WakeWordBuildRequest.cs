/*
 * Request whose two optional values serialize with System.Text.Json under the names "customName"
 * and "deviceId" instead of the property names.
 */
using System.Text.Json.Serialization;

namespace BrasaVik.Shared.Api;

public sealed record WakeWordBuildRequest(
    [property: JsonPropertyName("customName")] string? CustomName,
    [property: JsonPropertyName("deviceId")] string? DeviceId);
