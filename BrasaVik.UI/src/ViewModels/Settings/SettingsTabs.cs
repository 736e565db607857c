namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>Tab indices of the settings window's navigation rail.</summary>
public enum SettingsTab { Home = 0, Workspaces = 1, AiModels = 2, History = 3, HandsFree = 4, Configuration = 5, Vocabulary = 6 }

/// <summary>Sub-tab indices of the Configuration page.</summary>
public enum ConfigSubTab { General = 0, Hotkeys = 1, Audio = 2, IntranetSync = 3, Personal = 4, Recordings = 5 }

/// <summary>The user's answer in the tag conflict dialog.</summary>
public enum TagConflictResolution { MoveHere, KeepDuplicates, EditTags, Cancelled }
