namespace WhisprFree.Core.Injection;

/// <summary>Delivers finished dictation text into the focused application.</summary>
public interface ITextInjector
{
    /// <summary>
    /// Types <paramref name="text"/> into the currently focused text field.
    ///
    /// Returns <see langword="true"/> if the text was delivered to the target window,
    /// <see langword="false"/> if focus moved to a different window in the meantime — in which
    /// case <paramref name="text"/> is left on the clipboard rather than typed anywhere, so the
    /// user can paste it manually.
    /// </summary>
    Task<bool> InjectAsync(string text, CancellationToken cancellationToken = default);
}
