namespace BrasaVik.UI.Views;

/// <summary>How the tier gate dialog was left.</summary>
public enum TierGateResult { Closed, SwitchModel, Upgrade }
