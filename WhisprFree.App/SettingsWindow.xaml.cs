/*
 * Shows an AppSettings object in a dialog's controls and, on Save, writes the edited values back
 * into that same object before closing with DialogResult true. Since Result is the instance passed
 * in, the caller's object changes only on Save; Cancel leaves it untouched.
 */
using System.Windows;
using WhisprFree.Core.Models;
using WhisprFree.Core.Settings;

namespace WhisprFree.App;

public partial class SettingsWindow : Window
{
    public AppSettings Result { get; }

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        Result = settings;

        // Each combo box lists every value of its enum, so SelectedItem can be set to the stored
        // enum below.
        ProviderBox.ItemsSource = Enum.GetValues<RefinerProvider>();
        StyleBox.ItemsSource = Enum.GetValues<CleanupStyle>();
        ModelSizeBox.ItemsSource = Enum.GetValues<WhisperModelSize>();
        OverlayBox.ItemsSource = Enum.GetValues<OverlayMode>();

        EnableCleanup.IsChecked = settings.RefinementEnabled;
        ProviderBox.SelectedItem = settings.Provider;
        ApiKeyBox.Password = settings.ApiKey;
        ModelBox.Text = settings.Model;
        BaseUrlBox.Text = settings.CustomBaseUrl;
        StyleBox.SelectedItem = settings.Style;
        // One dictionary entry per line; Save splits the lines back into a list.
        DictionaryBox.Text = string.Join(Environment.NewLine, settings.Dictionary);
        ModelSizeBox.SelectedItem = settings.ModelSize;
        GpuBox.Text = settings.GpuDevice.ToString();
        OverlayBox.SelectedItem = settings.OverlayMode;
        EnableVoiceCommands.IsChecked = settings.VoiceCommandsEnabled;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Result.RefinementEnabled = EnableCleanup.IsChecked == true;
        // An empty selection falls back to a fixed default.
        Result.Provider = (RefinerProvider?)ProviderBox.SelectedItem ?? RefinerProvider.Claude;
        Result.ApiKey = ApiKeyBox.Password;
        Result.Model = ModelBox.Text.Trim();
        Result.CustomBaseUrl = BaseUrlBox.Text.Trim();
        Result.Style = (CleanupStyle?)StyleBox.SelectedItem ?? CleanupStyle.Light;
        // Splitting on both characters with these options turns " foo \r\n\r\nbar" into ["foo",
        // "bar"].
        Result.Dictionary = DictionaryBox.Text
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        Result.ModelSize = (WhisperModelSize?)ModelSizeBox.SelectedItem ?? WhisperModelSize.Medium;
        // Text that is not an integer keeps the previous GpuDevice.
        if (int.TryParse(GpuBox.Text.Trim(), out var gpu))
            Result.GpuDevice = gpu;
        Result.OverlayMode = (OverlayMode?)OverlayBox.SelectedItem ?? OverlayMode.WhenActive;
        Result.VoiceCommandsEnabled = EnableVoiceCommands.IsChecked == true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
