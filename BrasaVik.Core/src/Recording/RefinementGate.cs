using BrasaVik.Core.Pipeline;

namespace BrasaVik.Core.Recording;

/// <summary>
///Single source of truth for the text-level refinement decision.
///The gate is pure: HomeViewModel reads the three inputs from <see cref="SettingsService"/> +
///<see cref="BrasaVik.Core.Workspaces.ActiveWorkspaceService"/> at the only call site
///(<c>StopRecording</c>) and maps the outcome to the effective refinement model + policy.
///Never re-read the settings in the refiner and never apply the workspace layer
///outside this gate.
///</summary>
public static class RefinementGate {
    /// <summary>
    ///Decide the text-refinement outcome for a single Stop.
    ///</summary>
    /// <param name="masterEnabled"><c>SettingsData.Refinement.Enabled</c>.</param>
    /// <param name="workspaceRefinementDisabled"><c>workspace.RefinementDisabled</c>; <c>false</c> when no workspace is active.</param>
    /// <param name="workspaceHasOwnTextModel"><c>string.IsNullOrWhiteSpace(workspace.RefinementModel) == false</c>; <c>false</c> when no workspace is active.</param>
    public static RefinementOutcome Decide(bool masterEnabled, bool workspaceRefinementDisabled, bool workspaceHasOwnTextModel) {
        // The master switch outranks the workspace: when it is off, the result is Raw whatever the
        // workspace says.
        if (!masterEnabled)
            return RefinementOutcome.Raw;
        // A workspace that disables refinement outranks its own model setting.
        if (workspaceRefinementDisabled)
            return RefinementOutcome.Raw;
        // With no active workspace both flags are false, so the global default model is used.
        return workspaceHasOwnTextModel
            ? RefinementOutcome.WorkspaceModel
            : RefinementOutcome.GlobalDefaultModel;
    }
}
