namespace BrasaVik.Core.Services;

/// <summary>
/// Wire shape of the server sync hub's <c>SyncChanged</c> notification.
/// <para>
/// The client owns its own property names — deliberately. Relying on the
/// server's camelCase serializer (a PascalCase <c>record</c> relays out as
/// <c>entityType</c>/<c>version</c>/<c>originDeviceId</c>) would couple the two
/// sides of a live contract to a serializer-name convention neither end spells
/// out.
/// </para>
/// </summary>
/// <param name="EntityType">The sync table that changed, e.g. <c>sessions</c>.</param>
/// <param name="Version">The change row's server version — the pull cursor floor.</param>
/// <param name="OriginDeviceId">The publishing device. Carried for diagnostics only;
/// it is never trusted as authorisation.</param>
public sealed record SyncChangedNotification(string EntityType, long Version, string OriginDeviceId);
