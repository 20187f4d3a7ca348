namespace System.Runtime.CompilerServices;

/// <summary>
/// Records which ref-safety rules the module was compiled under. .NET Framework 4.7.2 does not define
/// it, so it is declared here.
/// </summary>
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class RefSafetyRulesAttribute : Attribute
{
    /// <summary>
    /// The rules version the compiler recorded for the module; it is read by compilers, not by this
    /// plugin.
    /// </summary>
    public readonly int Version;

    public RefSafetyRulesAttribute(int version)
    {
        Version = version;
    }
}
