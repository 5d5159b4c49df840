// net48 only: .NET Framework has no [GeneratedRegex] source generator. This supplies the attribute
// and the implementation of ManifestSecurity.Sha256Regex with the pattern and options of its
// declaration.
using System.Text.RegularExpressions;

namespace IxbeDor.Patching;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class GeneratedRegexAttribute : Attribute
{
    public GeneratedRegexAttribute(string pattern, RegexOptions options)
    {
    }
}

public static partial class ManifestSecurity
{
    private static readonly Regex Sha256Pattern = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    private static partial Regex Sha256Regex() => Sha256Pattern;
}
