using System.Text.Json;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Sync;
using BrasaVik.Core.Workspaces;
using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.Services;

/// <summary>Per-entity appliers: each store keeps the strictly newer row (a tie goes to the remote copy).</summary>
public sealed partial class SyncAgent
{
    // True when the remote change was written; false when the local row won or there was nothing to delete.
    private async Task<bool> ApplyAsync(SyncChange change, string? payload)
    {
        var at = change.UpdatedAtUtc.ToUniversalTime();
        var id = change.EntityId;
        var delete = change.ChangeType == PendingChangeOutbox.ChangeTypeDelete;
        using var doc = JsonDocument.Parse(delete || payload is null ? "{}" : payload);
        var p = doc.RootElement;
        return change.EntityType switch
        {
            "workspace" => await ApplyWorkspaceAsync(Guid.Parse(id), p, delete, at).ConfigureAwait(false),
            "workspace_entry" => await ApplyEntryAsync(Guid.Parse(id), p, delete, at).ConfigureAwait(false),
            "command_mapping_group" => delete
                ? await _commands.TryApplyRemoteGroupDeleteAsync(id, at).ConfigureAwait(false)
                : await _commands.TryApplyRemoteGroupAsync(Str(p, "name"), Prop(p, "isEnabled")?.GetBoolean() ?? true,
                    Prop(p, "sortOrder")?.GetInt32() ?? 0, at).ConfigureAwait(false),
            "command_mapping" => delete
                ? await _commands.TryApplyRemoteMappingDeleteAsync(id, at).ConfigureAwait(false)
                : await _commands.TryApplyRemoteMappingAsync(Str(p, "spokenPhrase"), Prop(p, "groupEntityId")?.GetString(),
                    Str(p, "actionType"), Prop(p, "actionParams")?.GetString() ?? "{}", Prop(p, "isEnabled")?.GetBoolean() ?? true, at).ConfigureAwait(false),
            "app_favorite" => delete
                ? await _favorites.TryApplyRemoteFavoriteDeleteAsync(id, at).ConfigureAwait(false)
                : await _favorites.TryApplyRemoteFavoriteAsync(Str(p, "appIdentifier"), Prop(p, "displayName")?.GetString() ?? "",
                    JsonSerializer.Deserialize<List<string>>(Prop(p, "aliases")?.GetString() ?? "[]") ?? [], at).ConfigureAwait(false),
            "recognition_word" => delete
                ? await _vocabulary.TryApplyRemoteWordDeleteAsync(id, at).ConfigureAwait(false)
                : await _vocabulary.TryApplyRemoteWordAsync(Str(p, "word"), Prop(p, "linkedApp")?.GetString(), at).ConfigureAwait(false),
            "ai_provider" => delete
                ? await _providers.TryApplyRemoteProviderDeleteAsync(Guid.Parse(id), at).ConfigureAwait(false)
                : await _providers.TryApplyRemoteProviderAsync(Guid.Parse(id), Str(p, "name"), Str(p, "apiBaseUrl"),
                    Prop(p, "timeoutSeconds")?.GetInt32() ?? 30, Prop(p, "temperature")?.GetDouble(), at).ConfigureAwait(false),
            "ai_model" => delete
                ? await _providers.TryApplyRemoteModelDeleteAsync(id, at).ConfigureAwait(false)
                : await _providers.TryApplyRemoteModelAsync(Guid.Parse(Str(p, "providerId")), Str(p, "modelId"),
                    Prop(p, "displayName")?.GetString() ?? "", (ModelCapability)(Prop(p, "capabilities")?.GetInt32() ?? 0),
                    Prop(p, "temperature")?.GetDouble(), Prop(p, "maxAudioSeconds")?.GetInt32(),
                    Prop(p, "maxContextTokens")?.GetInt32(), at).ConfigureAwait(false),
            _ => false,
        };
    }

    private async Task<bool> ApplyWorkspaceAsync(Guid id, JsonElement p, bool delete, DateTime at)
    {
        var local = await _workspaces.GetByIdIncludingDeletedAsync(id).ConfigureAwait(false);
        if (local is not null && local.UpdatedAtUtc > at) return false;
        if (delete)
        {
            if (local is null) return false;
            await _workspaces.DeleteAsync(id, at).ConfigureAwait(false);
            return true;
        }

        var workspace = new Workspace
        {
            Id = id,
            Name = Str(p, "name"),
            Status = Enum.Parse<WorkspaceStatus>(Prop(p, "status")?.GetString() ?? nameof(WorkspaceStatus.Active)),
            Tags = Prop(p, "tags")?.Deserialize<List<string>>() ?? [],
            Vocabularies = Prop(p, "vocabularies")?.Deserialize<List<string>>() ?? [],
            Metadata = Prop(p, "metadata")?.Deserialize<Dictionary<string, object>>(),
            CreatedAtUtc = Prop(p, "createdAtUtc")?.GetDateTime().ToUniversalTime() ?? at,
            UpdatedAtUtc = at,
        };
        if (local is null) await _workspaces.CreateAsync(workspace).ConfigureAwait(false);
        else await _workspaces.UpdateAsync(workspace).ConfigureAwait(false);
        return true;
    }

    private async Task<bool> ApplyEntryAsync(Guid id, JsonElement p, bool delete, DateTime at)
    {
        var local = await _workspaces.GetEntryByIdIncludingDeletedAsync(id).ConfigureAwait(false);
        if (local is not null && local.UpdatedAtUtc > at) return false;
        if (delete)
        {
            if (local is null) return false;
            await _workspaces.DeleteEntryAsync(id, at).ConfigureAwait(false);
            return true;
        }

        var entry = new WorkspaceEntry
        {
            Id = id,
            WorkspaceId = Guid.Parse(Str(p, "workspaceId")),
            EntryType = Enum.Parse<WorkspaceEntryType>(Str(p, "entryType")),
            Title = Prop(p, "title")?.GetString() ?? "",
            Content = Prop(p, "content")?.GetString() ?? "",
            Metadata = Prop(p, "metadata")?.Deserialize<Dictionary<string, object>>(),
            CreatedAtUtc = Prop(p, "createdAtUtc")?.GetDateTime().ToUniversalTime() ?? at,
            UpdatedAtUtc = at,
        };
        if (local is null)
        {
            await _workspaces.CreateEntryAsync(entry).ConfigureAwait(false);
            return true;
        }

        if (local.WorkspaceId != entry.WorkspaceId) await _workspaces.UpdateEntryWorkspaceAsync(id, entry.WorkspaceId).ConfigureAwait(false);
        await _workspaces.UpdateEntryAsync(entry).ConfigureAwait(false);
        return true;
    }

    // Paired LAN devices pull what changed after their last version, so a pulled row is counted as a local edit is;
    // a model's LAN id is its local row id, while sync names it by its natural key.
    private async Task BumpIntranetVersionAsync(SyncChange change)
    {
        var id = change.EntityId;
        if (change.EntityType == "workspace") await _versions.IncrementWorkspaceVersionAsync(id).ConfigureAwait(false);
        else if (change.EntityType == "workspace_entry") await _versions.IncrementEntryVersionAsync(id).ConfigureAwait(false);
        else if (change.EntityType == "ai_provider") await _versions.IncrementProviderVersionAsync(id).ConfigureAwait(false);
        else if (change.EntityType == "ai_model" && await _providers.FindModelRowIdAsync(id).ConfigureAwait(false) is { } rowId)
            await _versions.IncrementModelVersionAsync(rowId).ConfigureAwait(false);
    }

    // The outbox payloads stamp their row time under several spellings; the queue time is the fallback.
    private static DateTime ChangeTime(PendingChange row)
    {
        if (row.Payload is null) return row.CreatedAt;
        try
        {
            using var doc = JsonDocument.Parse(row.Payload);
            foreach (var name in (string[])["updatedAtUtc", "updatedAt", "updated_at"])
                if (Prop(doc.RootElement, name) is { ValueKind: JsonValueKind.String } v && v.TryGetDateTime(out var t)) return t.ToUniversalTime();
        }
        catch (JsonException)
        {
        }

        return row.CreatedAt;
    }

    private static JsonElement? Prop(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Value.ValueKind == JsonValueKind.Null ? null : p.Value;
        return null;
    }

    private static string Str(JsonElement e, string name)
        => Prop(e, name)?.GetString() ?? throw new FormatException($"Sync payload lacks '{name}'");
}
