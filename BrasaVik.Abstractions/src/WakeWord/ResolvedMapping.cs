namespace BrasaVik.Abstractions.WakeWord;

/// <summary>
/// Resolved action for a voice command, ready for execution.
/// </summary>
public record ResolvedMapping(CommandActionType ActionType, string ActionParamsJson);

/// <summary>
/// An empty JSON object, like the "{}" default payload, leaves Text empty, both flags false and
/// Nonce null.
/// </summary>
public class SendKeysParams
{
    public string Text { get; set; } = string.Empty;
    public bool SendEnterAfter { get; set; }

    /// <summary>
    /// Marks the text as confidential.
    /// </summary>
    public bool IsSecret { get; set; }

    /// <summary>
    /// Optional nonce accompanying the command.
    /// </summary>
    public string? Nonce { get; set; }
}
/// <summary>
/// Unlike the close, hide and ordering parameters, this type has no focused-app option, so it
/// always names its target.
/// </summary>
public class OpenAppParams { public string AppIdentifier { get; set; } = string.Empty; public string AppDisplayName { get; set; } = string.Empty; }
/// <summary>
/// CloseApp, ForceCloseApp, BringToFront, SendToBack and HideApp parameters repeat the same three
/// members without a shared base. A change to one shape must be copied to the others.
/// </summary>
public class CloseAppParams
{
    /// <summary>
    /// When true, the executor ignores <see cref="AppIdentifier"/> and
    /// <see cref="AppDisplayName"/> and targets the focused application.
    /// </summary>
    public bool UseFocusedApp { get; set; }

    /// <summary>The application identifier recorded when the mapping was created.</summary>
    public string AppIdentifier { get; set; } = string.Empty;

    /// <summary>The display name of the target application as shown in the mapping.</summary>
    public string AppDisplayName { get; set; } = string.Empty;
}

public class ForceCloseAppParams
{
    /// <summary>
    /// When true, the executor ignores <see cref="AppIdentifier"/> and
    /// <see cref="AppDisplayName"/> and targets the focused application.
    /// </summary>
    public bool UseFocusedApp { get; set; }

    /// <summary>The application identifier recorded when the mapping was created.</summary>
    public string AppIdentifier { get; set; } = string.Empty;

    /// <summary>The display name of the target application as shown in the mapping.</summary>
    public string AppDisplayName { get; set; } = string.Empty;
}

public class BringToFrontParams
{
    /// <summary>
    /// When true, the executor ignores <see cref="AppIdentifier"/> and
    /// <see cref="AppDisplayName"/> and targets the focused application.
    /// </summary>
    public bool UseFocusedApp { get; set; }

    /// <summary>The application identifier recorded when the mapping was created.</summary>
    public string AppIdentifier { get; set; } = string.Empty;

    /// <summary>The display name of the target application as shown in the mapping.</summary>
    public string AppDisplayName { get; set; } = string.Empty;
}

public class SendToBackParams
{
    /// <summary>
    /// When true, the executor ignores <see cref="AppIdentifier"/> and
    /// <see cref="AppDisplayName"/> and targets the focused application.
    /// </summary>
    public bool UseFocusedApp { get; set; }

    /// <summary>The application identifier recorded when the mapping was created.</summary>
    public string AppIdentifier { get; set; } = string.Empty;

    /// <summary>The display name of the target application as shown in the mapping.</summary>
    public string AppDisplayName { get; set; } = string.Empty;
}

public class HideAppParams
{
    /// <summary>
    /// When true, the executor ignores <see cref="AppIdentifier"/> and
    /// <see cref="AppDisplayName"/> and targets the focused application.
    /// </summary>
    public bool UseFocusedApp { get; set; }

    /// <summary>The application identifier recorded when the mapping was created.</summary>
    public string AppIdentifier { get; set; } = string.Empty;

    /// <summary>The display name of the target application as shown in the mapping.</summary>
    public string AppDisplayName { get; set; } = string.Empty;
}

/// <summary>
/// Defaults to an empty string when the payload omits it.
/// </summary>
public class OpenUrlParams { public string Url { get; set; } = string.Empty; }
public class OpenFileParams { public string FilePath { get; set; } = string.Empty; }
