/*
 * Pure text-rule tests with no I/O. They cover voice commands that act only after the wake word,
 * and the system and user prompts built for refinement.
 */
using WhisprFree.Core.Commands;
using WhisprFree.Core.Refinement;
using WhisprFree.Core.Settings;

namespace WhisprFree.Tests;

public class TextRulesTests
{
    private readonly VoiceCommandProcessor _commands = new();

    /// <summary>
    /// The cases show the wake word in different spellings and capitalisations, including "Whispr
    /// Free," with a trailing comma. They also show "scratch that" removing the preceding sentence,
    /// and command words without the wake word left untouched.
    /// </summary>
    [Theory]
    [InlineData("Dear team whisper free new paragraph thanks whisper free new line Anna", "Dear team\n\nthanks\nAnna")]
    [InlineData("Groceries: Whispr Free, bullet point milk whisper free bullet point eggs", "Groceries:\n- milk\n- eggs")]
    [InlineData("Send it today. Actually no. Whisper free scratch that. See you.", "Send it today. See you.")]
    [InlineData("start a new line and a new paragraph here", "start a new line and a new paragraph here")]
    public void VoiceCommands_ApplyOnlyAfterTheWakeWord(string spoken, string expected)
        => Assert.Equal(expected, _commands.Apply(spoken));

    [Fact]
    public void PromptBuilder_PutsStyleDictionaryAndAppIntoThePrompts()
    {
        var system = RefinementPromptBuilder.BuildSystemPrompt(CleanupStyle.Formal, ["Kubernetes", "Anya"]);
        Assert.Contains("polished and professional", system);
        Assert.Contains("Known terms (names, jargon, product names): Kubernetes, Anya.", system);
        // Light style with an empty dictionary produces no Known terms line.
        Assert.DoesNotContain("Known terms", RefinementPromptBuilder.BuildSystemPrompt(CleanupStyle.Light, []));

        var user = RefinementPromptBuilder.BuildUserMessage("hi there", new RefinementContext("Outlook"));
        Assert.Contains("typed into \"Outlook\"", user);
        Assert.EndsWith("===BEGIN TRANSCRIPT===\nhi there\n===END TRANSCRIPT===", user);
        // With RefinementContext.None the user message has no sentence about the target app.
        Assert.DoesNotContain("typed into", RefinementPromptBuilder.BuildUserMessage("hi", RefinementContext.None));
    }
}
