using System.Text.RegularExpressions;

namespace WhisprFree.Core.Commands;

/// <summary>
/// Deterministic, rules-based voice commands applied to a transcript before refinement.
///
/// A wake word ("whispr free", "whisper flow", …) followed by one or more command phrases is
/// replaced by what those phrases insert: paragraph breaks, line breaks or bullet markers.
/// "[wake word] scratch that" removes the sentence immediately preceding it. Text without a wake
/// word is left untouched.
/// </summary>
public sealed class VoiceCommandProcessor
{
    /// <summary>
    /// Literal-phrase → inserted text. Longest-first ordering is applied when the alternation is
    /// built, so "make this a bulleted list" wins over the shorter phrases it contains.
    /// </summary>
    private static readonly (string Pattern, string Insert)[] Inserts =
    {
        ("new paragraph", "\n\n"),
        ("make this a bulleted list", "\n- "),
        ("make this a list", "\n- "),
        ("make a list", "\n- "),
        ("bulleted list", "\n- "),
        ("bullet point", "\n- "),
        ("bullet list", "\n- "),
        ("next bullet", "\n- "),
        ("new bullet", "\n- "),
        ("new line", "\n"),
    };

    /// <summary>
    /// Keyed on the lowercase, space- and hyphen-free form, so "Bullet-Point" and "bullet point"
    /// find the same insert. Duplicate normalized patterns would make ToDictionary throw.
    /// </summary>
    private static readonly Dictionary<string, string> ByNormalized = Inserts
        .ToDictionary(c => Normalize(c.Pattern), c => c.Insert);

    private const string Wake = @"(?:whispr|whisper)[\s\-]*(?:free|flow)";

    /// <summary>Wake word followed by one or more command phrases.</summary>
    private readonly Regex _chainRegex;

    /// <summary>A single command phrase.</summary>
    private readonly Regex _phraseRegex;

    /// <summary>"[wake word] scratch that" — removes the preceding sentence.</summary>
    private readonly Regex _scratchRegex;

    public VoiceCommandProcessor()
    {
        var alternation = string.Join("|", Inserts
            .OrderByDescending(c => c.Pattern.Length)
            .Select(c => PhrasePattern(c.Pattern)));

        // Punctuation and spaces between phrases are consumed, so "whisper free, new line. new
        // line" inserts two line breaks. Punctuation trailing the last phrase is eaten as well.
        _chainRegex = new Regex(
            $@"\b{Wake}\b((?:[\s\p{{P}}]*\b(?:{alternation})\b)+)[\s\p{{P}}]*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        _phraseRegex = new Regex($@"\b(?:{alternation})\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Leading whitespace is part of the match, so removing it does not leave a gap before the
        // next text.
        _scratchRegex = new Regex(
            $@"\s*\b{Wake}\b[\s\p{{P}}]*scratch[\s\-]*that\b[.!?]?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public string Apply(string transcript)
    {
        if (string.IsNullOrEmpty(transcript)) return transcript;

        // Scratch runs first, so a scratch command is never seen by the chain regex as an
        // unmatched wake word.
        var result = ApplyScratch(transcript);

        result = _chainRegex.Replace(result, match =>
        {
            var sb = new System.Text.StringBuilder();
            foreach (Match m in _phraseRegex.Matches(match.Groups[1].Value))
            {
                // The matched text normalizes back to its table key. The fallback to the raw text
                // only applies if a match has no key.
                sb.Append(InsertFor(m.Value));
            }

            return sb.ToString();
        });

        // Collapse only the whitespace the inserts introduced (double spaces, spaces hugging a new
        // newline) — never non-whitespace text, so genuinely-spoken words are untouched.
        result = Regex.Replace(result, @"[ \t]{2,}", " ");
        result = Regex.Replace(result, @"[ \t]*\n[ \t]*", "\n");

        return result.Trim();
    }

    private static string InsertFor(string matched)
        => ByNormalized.TryGetValue(Normalize(matched), out var insert) ? insert : matched;

    private static string Normalize(string s)
        => Regex.Replace(s.ToLowerInvariant(), @"[\s\-]", string.Empty);

    /// <summary>Escapes a phrase for regex use, letting its words be separated by spaces or hyphens.</summary>
    internal static string PhrasePattern(string phrase)
        => string.Join(@"[\s\-]*", phrase.Split(' ').Select(Regex.Escape));

    /// <summary>Removes the complete preceding sentence for each standalone "scratch that".</summary>
    private string ApplyScratch(string text)
    {
        // Each pass removes the match, so the loop ends once no scratch commands remain. Stacked
        // commands each remove one more sentence.
        while (true)
        {
            var match = _scratchRegex.Match(text);
            if (!match.Success) break;

            var start = PrecedingSentenceStart(text, match.Index);
            text = text.Remove(start, (match.Index + match.Length) - start);
        }

        return text;
    }

    /// <summary>
    /// Returns the start of the sentence that ends just before <paramref name="commandStart"/>,
    /// preserving any text before that sentence.
    /// </summary>
    private static int PrecedingSentenceStart(string text, int commandStart)
    {
        var i = commandStart - 1;
        while (i >= 0 && char.IsWhiteSpace(text[i])) i--;

        // The terminator of the sentence being removed is skipped, so the walk back stops at the
        // end of the sentence before it.
        if (i >= 0 && text[i] is '.' or '!' or '?')
        {
            i--;
        }

        // Walk back to the previous sentence terminator or newline.
        for (; i >= 0; i--)
        {
            switch (text[i])
            {
                case '\n' or '.' or '!' or '?':
                    return i + 1;
            }
        }

        // With no earlier terminator, everything up to the command is removed. For "hello world
        // whisper free scratch that" the result is empty.
        return 0;
    }
}
