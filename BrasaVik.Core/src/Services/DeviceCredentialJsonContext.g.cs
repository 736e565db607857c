namespace BrasaVik.Core.Services
{
    using global::BrasaVik.Abstractions.Settings;
    using global::System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated, AOT-safe <see cref="JsonSerializerContext"/> for BrasaVik.Core types used at runtime.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy =global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BrasaVik.Abstractions.Settings.DeviceCredentialRecord))]
    internal partial class DeviceCredentialJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
