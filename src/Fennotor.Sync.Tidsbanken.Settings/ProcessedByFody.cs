/*
 * Records the Fody and PropertyChanged add-in versions as internal string constants.
 */
#pragma warning disable 1591

using System.Runtime.CompilerServices;
internal class ProcessedByFody
{
    internal const string FodyVersion = "2.2.1.0";
    internal const string PropertyChanged = "2.1.4";
}
