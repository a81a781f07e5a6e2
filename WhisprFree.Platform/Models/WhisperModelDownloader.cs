using WhisprFree.Core.Models;
using WhisprFree.Platform.Diagnostics;

namespace WhisprFree.Platform.Models;

/// <summary>
/// Finds the GGML model for a size in the local models folder, downloading it on first use from
/// the whisper.cpp model repository. The download goes to a partial file that is only moved into
/// place once complete, so an interrupted download is never mistaken for a cached model.
/// </summary>
public sealed class WhisperModelDownloader : IWhisperModelProvider
{
    /// <summary>The whisper.cpp model repository, serving ggml-&lt;size&gt;.bin files.</summary>
    public const string DefaultBaseUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main";

    private static readonly HttpClient Http = new();

    private readonly string _modelsFolder;
    private readonly string _baseUrl;

    /// <summary>
    /// Without arguments models live in %LOCALAPPDATA%\WhisprFree\models and come from
    /// <see cref="DefaultBaseUrl"/>; tests and tries point both at this machine.
    /// </summary>
    public WhisperModelDownloader(string? modelsFolder = null, string? baseUrl = null)
    {
        _modelsFolder = modelsFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhisprFree", "models");
        _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
    }

    public async Task<string> EnsureModelAsync(WhisperModelSize size, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var fileName = $"ggml-{size.ToString().ToLowerInvariant()}.bin";
        var path = Path.Combine(_modelsFolder, fileName);
        if (File.Exists(path)) return path;

        Directory.CreateDirectory(_modelsFolder);
        var partial = path + ".partial";
        var url = $"{_baseUrl}/{fileName}";
        DiagnosticLog.Write($"models: downloading {url}");
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;

            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = File.Create(partial))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;
                    if (total > 0) progress?.Report((double)received / total);
                }
            }

            File.Move(partial, path, overwrite: true);
            DiagnosticLog.Write($"models: saved {path}");
            return path;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write($"models: download of {url} failed: {ex.Message}");
            File.Delete(partial);
            throw;
        }
    }
}
