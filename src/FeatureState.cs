/// <summary>
/// Six states for a feature; a default value is Unknown, the first member.
/// </summary>
public enum FeatureState { Unknown, Enabled, Disabled, Partial, Choice, WindowsDefault }
