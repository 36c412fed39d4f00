/// <summary>
/// Version strings for the project, kept as compile-time constants.
/// </summary>
internal static class ProjectVersion
{
    public const string FullVersion = "2.1.0";
    public const string AssemblyVersion = "2.1";
    public const string AssemblyFileVersion = "2.1.0";
}
