/*
 * Creates a starter set of workspaces on first run: if the workspace store is empty it adds a
 * speech-only default workspace and three text workspaces, each followed by entries built from the
 * preset library. Each workspace is created before its entries, which are then added under its Id.
 */
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Workspaces;

namespace BrasaVik.Core.Workspaces;

public sealed class DefaultWorkspaceSeeder
{
    private readonly IWorkspaceService _workspaces;
    private readonly ILocalizationService _loc;

    public DefaultWorkspaceSeeder(IWorkspaceService workspaces, ILocalizationService loc)
    {
        _workspaces = workspaces;
        _loc = loc;
    }

    public async Task SeedIfNeededAsync(CancellationToken ct = default)
    {
        var existing = await _workspaces.GetAllWorkspacesAsync();
        // Seeding only happens on an empty store; a single existing workspace skips all of it.
        if (existing.Any()) return;

        // Only this workspace sets IsDefault and disables AI refinement; it gets no preset
        // entries.
        await CreateAsync("Speech / Voice", isSpeechOnly: true,  isDefault: true,  presetKeys: []);
        await CreateAsync("Chat",         isSpeechOnly: false, isDefault: false, presetKeys: ["tone.casual",       "output.plainMessage",      "style.conversational"]);
        await CreateAsync("Email",        isSpeechOnly: false, isDefault: false, presetKeys: ["tone.professional", "output.emailBody",         "style.polished"]);
        await CreateAsync("Note Taking",  isSpeechOnly: false, isDefault: false, presetKeys: ["tone.neutral",      "output.bulletList",         "style.concise"]);
    }

    private async Task CreateAsync(string name, bool isSpeechOnly, bool isDefault, string[] presetKeys)
    {
        var ws = new Workspace
        {
            Name = name,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        };
        if (isSpeechOnly) ws.AiRefinementDisabled = true;
        if (isDefault) ws.IsDefault = true;
        await _workspaces.CreateWorkspaceAsync(ws);

        foreach (var key in presetKeys)
        {
            // A key with no matching preset is skipped, so the workspace is still created, just
            // with fewer entries.
            var preset = WorkspacePresetLibrary.All.FirstOrDefault(p => p.Key == key);
            if (preset is null) continue;
            var entry = new WorkspaceEntry
            {
                WorkspaceId = ws.Id,
                EntryType = WorkspaceEntryType.Text,
                Category = preset.Category,
                Title = _loc.GetString(preset.TitleKey),
                Content = _loc.GetString(preset.ContentKey)
            };
            await _workspaces.AddEntryAsync(ws.Id, entry);
        }
    }
}
