/*
 * Exercises the platform layer against the real file system and network stack: JSON settings, the
 * diagnostic log, model download from a loopback server, and whisper transcription on a generated
 * tiny model. xUnit creates a new instance for each test. Each instance gets its own temp folder,
 * which Dispose deletes recursively.
 */
using System.Text.Json;
using WhisprFree.Core.Models;
using WhisprFree.Core.Settings;
using WhisprFree.Platform.Diagnostics;
using WhisprFree.Platform.Models;
using WhisprFree.Platform.Settings;
using WhisprFree.Platform.Transcription;

namespace WhisprFree.Tests;

public sealed class PlatformTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("whisprfree-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Settings_RoundTripEveryProperty_AndCorruptFileGivesDefaults()
    {
        // The "nested" folder does not exist yet, so Save has to create it.
        var path = Path.Combine(_folder, "nested", "settings.json");
        var saved = new AppSettings
        {
            ModelSize = WhisperModelSize.Tiny, RefinementEnabled = true, Provider = RefinerProvider.Groq,
            Style = CleanupStyle.Bullets, VoiceCommandsEnabled = true, GpuDevice = 3, ApiKey = "key",
            Model = "llama", CustomBaseUrl = "http://localhost:1/v1", Dictionary = ["Kubernetes", "Anya"],
            OverlayMode = OverlayMode.WhenActive,
        };
        new JsonSettingsStore(path).Save(saved);

        // Enums are written as names, not numbers.
        Assert.Contains("\"Provider\": \"Groq\"", File.ReadAllText(path));
        var loaded = new JsonSettingsStore(path).Load();
        // Comparing serialised forms checks every property at once, including the dictionary list.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));

        // A corrupt file makes Load return defaults instead of throwing.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(new JsonSettingsStore(path).Load()));
        // The default GPU is the first one, index 0, the only one a single-GPU machine has.
        Assert.Equal(0, new JsonSettingsStore(path).Load().GpuDevice);
    }

    [Fact]
    public void DiagnosticLog_ResetThenWrite_LeavesTheLine()
    {
        // The log lives under the user's local application data folder, not the temp folder, so
        // this test reads and rewrites the real log file.
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhisprFree", "diagnostic.log");
        DiagnosticLog.Write("before reset");
        DiagnosticLog.Reset();
        DiagnosticLog.Write("app: OnStartup");

        var text = File.ReadAllText(log);
        Assert.DoesNotContain("before reset", text);
        // Each line is a time with milliseconds, a bracketed number, then the message.
        Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3} \[\d+\] app: OnStartup\r?\n", text);
    }

    [Fact]
    public async Task ModelDownloader_UsesCache_DownloadsWithProgress_AndLeavesNothingOn404()
    {
        // Random content means the byte comparison below proves the file came through intact.
        var model = new byte[200_000];
        Random.Shared.NextBytes(model);
        // Only a path ending in /ggml-base.bin is served; every other path gets a 404.
        using var server = new LoopbackServer(r => r.Path.EndsWith("/ggml-base.bin") ? (200, model) : LoopbackServer.Text(404, "missing"));
        var downloader = new WhisperModelDownloader(_folder, server.BaseUrl + "/models/");
        var reports = new List<double>();

        // SyncProgress reports on the calling thread, so reports is complete when the call
        // returns.
        var path = await downloader.EnsureModelAsync(WhisperModelSize.Base, new SyncProgress(reports.Add));
        Assert.Equal(Path.Combine(_folder, "ggml-base.bin"), path);
        Assert.Equal(model, File.ReadAllBytes(path));
        // The last progress report is exactly 1.0 once the download completes.
        Assert.Equal(1.0, reports[^1]);
        Assert.Equal("/models/ggml-base.bin", Assert.Single(server.Requests).Path);

        // A cached model is returned without asking the server again.
        Assert.Equal(path, await downloader.EnsureModelAsync(WhisperModelSize.Base));
        Assert.Single(server.Requests);

        // Medium is not served, so its request gets a 404 and throws. The folder afterwards holds
        // only the base model, with no partial file.
        await Assert.ThrowsAsync<HttpRequestException>(() => downloader.EnsureModelAsync(WhisperModelSize.Medium));
        Assert.Equal(["ggml-base.bin"], Directory.GetFiles(_folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Transcriber_TranscribesOneSecondAsTheWarmUpDoes_ReturningWhatWhisperDecoded()
    {
        const int token = 1000;
        // The generated model decodes towards token 1000.
        var modelPath = TinyWhisperModel.Write(_folder, token);

        // The test asks for GPU device 1 but asserts UsingGpu is false, so it expects this
        // transcriber to end up on the CPU.
        await using var transcriber = WhisperTranscriber.Create(modelPath, preferGpu: true, language: "auto", gpuDevice: 1);
        // 16,000 zero samples is one second at 16 kHz.
        var text = await transcriber.TranscribeAsync(new float[16_000]);

        Assert.False(transcriber.UsingGpu);
        // Trim drops the leading space of the token text, so the match does not depend on how
        // whitespace is returned.
        Assert.Contains(TinyWhisperModel.TokenText(token).Trim(), text);
    }

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;, so the list is complete when the call returns.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
