namespace ThermReport.Core.Licensing;

/// <summary>
/// How licensing stands for one run.
/// </summary>
public enum LicenceState { Licensed, None, Moved, Full, Offline, Revoked, Ended }
