using System.Text.RegularExpressions;

namespace WhisprFree.Core.Text;

/// <summary>
/// Forces the product name to its canonical spelling, "WhisprFree", however the transcriber or
/// the refiner happens to render it. The name is matched loosely and always rewritten.
/// </summary>
public static class BrandNormalizer
{
    // "whispr free", "whispr-free", "whisper free" → "WhisprFree". Ordinary prose without the name
    // passes through unchanged.
    private static readonly Regex Brand = new(
        @"\b(?:whispr|whisper)[ \t\-]*free\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Null and empty input are returned as is. Only the matched span is rewritten, so casing and
    /// spacing of surrounding text are kept; "whisper-free mode" becomes "WhisprFree mode".
    /// </summary>
    public static string Normalize(string text)
        => string.IsNullOrEmpty(text) ? text : Brand.Replace(text, "WhisprFree");
}
