namespace OdinsThread;

/// <summary>The plugin's version, in one place.</summary>
internal static class BuildInfo
{
    /// <summary>
    /// Shown nowhere else; a release changes it here only.
    /// </summary>
    public const string Version = "0.1.0";
}
