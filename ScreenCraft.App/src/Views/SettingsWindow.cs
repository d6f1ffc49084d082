using System.Windows;
using System.Windows.Controls;
using ScreenCraft.Core.Encoding;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.App.Views;

/// <summary>
/// Dialog for the settings no other view edits (hotkeys, countdown, frames, corner radius, ffmpeg
/// and output details). The controls hold the edits; only Simpan writes them into the settings
/// object and returns DialogResult = true, so Batal leaves it untouched. Saving the file and
/// re-registering hotkeys is the caller's job.
/// </summary>
public partial class SettingsWindow : Window
{
    private const uint ModAlt = 0x1;
    private const uint ModControl = 0x2;
    private const uint ModShift = 0x4;

    /// <summary>Keys offered for hotkeys with their VK codes: A–Z, 0–9 and F1–F12.</summary>
    private static readonly (string Label, uint Vk)[] KeyChoices =
        Enumerable.Range('A', 26).Select(c => (((char)c).ToString(), (uint)c))
            .Concat(Enumerable.Range('0', 10).Select(c => (((char)c).ToString(), (uint)c)))
            .Concat(Enumerable.Range(1, 12).Select(n => ($"F{n}", (uint)(0x6F + n))))
            .ToArray();

    private readonly AppSettings _settings;
    private readonly List<HotkeyRow> _hotkeys = new();

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;

        AddHotkeyRow("Rekam / Stop", settings.StartStop);
        AddHotkeyRow("Jeda / Lanjut", settings.PauseResume);
        AddHotkeyRow("Screenshot", settings.Screenshot);
        AddHotkeyRow("Ambil frame", settings.GrabFrame);
        AddHotkeyRow("Tampilkan toolbox Rekam", settings.ShowToolbox);

        CountdownCheck.IsChecked = settings.ShowCountdown;
        CountdownSlider.Value = settings.CountdownSeconds;
        HideBorderCheck.IsChecked = settings.HideCaptureBorder;
        HideFrameCheck.IsChecked = settings.HideAreaFrameInCapture;
        CornerSlider.Value = settings.DefaultCornerRadius;
        FFmpegBox.Text = settings.FFmpegPath ?? string.Empty;
        PatternBox.Text = settings.Output.FileNamePattern;
        CodecBox.SelectedIndex = settings.Output.Codec == VideoCodecPreference.Software ? 1 : 0;
        JpegSlider.Value = settings.Output.JpegQuality;
        WebMSlider.Value = settings.Output.WebMQuality;
    }

    private void AddHotkeyRow(string label, HotkeyBinding binding)
    {
        int row = HotkeyGrid.RowDefinitions.Count;
        HotkeyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var hotkey = new HotkeyRow(
            binding,
            new CheckBox { Content = label, IsChecked = binding.Enabled },
            new CheckBox { Content = "Ctrl", IsChecked = (binding.Modifiers & ModControl) != 0 },
            new CheckBox { Content = "Alt", IsChecked = (binding.Modifiers & ModAlt) != 0 },
            new CheckBox { Content = "Shift", IsChecked = (binding.Modifiers & ModShift) != 0 },
            new ComboBox
            {
                Width = 70,
                ItemsSource = KeyChoices.Select(k => k.Label).ToList(),
                // A key outside the list (edited by hand in the file) shows blank and is kept.
                SelectedIndex = Array.FindIndex(KeyChoices, k => k.Vk == binding.Key),
            });
        _hotkeys.Add(hotkey);

        FrameworkElement[] cells = [hotkey.Enabled, hotkey.Ctrl, hotkey.Alt, hotkey.Shift, hotkey.Key];
        for (int column = 0; column < cells.Length; column++)
        {
            cells[column].Margin = new Thickness(column == 0 ? 0 : 8, 2, 0, 2);
            cells[column].VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(cells[column], row);
            Grid.SetColumn(cells[column], column);
            HotkeyGrid.Children.Add(cells[column]);
        }
    }

    private void OnBrowseFFmpeg(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pilih ffmpeg.exe",
            Filter = "ffmpeg.exe|ffmpeg.exe|Program (*.exe)|*.exe",
        };
        if (dialog.ShowDialog(this) == true)
        {
            FFmpegBox.Text = dialog.FileName;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        foreach (var hotkey in _hotkeys)
        {
            hotkey.Apply();
        }

        _settings.ShowCountdown = CountdownCheck.IsChecked == true;
        _settings.CountdownSeconds = (int)CountdownSlider.Value;
        _settings.HideCaptureBorder = HideBorderCheck.IsChecked == true;
        _settings.HideAreaFrameInCapture = HideFrameCheck.IsChecked == true;
        _settings.DefaultCornerRadius = (int)CornerSlider.Value;
        // Applied the way App.OnStartup applies it; an emptied path goes back to automatic search.
        string path = FFmpegBox.Text.Trim();
        _settings.FFmpegPath = path.Length > 0 ? path : null;
        FFmpegLocator.OverridePath = _settings.FFmpegPath;
        // An emptied pattern keeps the old one rather than naming files with nothing.
        if (!string.IsNullOrWhiteSpace(PatternBox.Text))
        {
            _settings.Output.FileNamePattern = PatternBox.Text.Trim();
        }
        _settings.Output.Codec = CodecBox.SelectedIndex == 1 ? VideoCodecPreference.Software : VideoCodecPreference.Auto;
        _settings.Output.JpegQuality = (int)JpegSlider.Value;
        _settings.Output.WebMQuality = (int)WebMSlider.Value;

        DialogResult = true;
    }

    /// <summary>The controls of one hotkey and the binding they write to on Simpan.</summary>
    private sealed record HotkeyRow(HotkeyBinding Binding, CheckBox Enabled, CheckBox Ctrl, CheckBox Alt,
        CheckBox Shift, ComboBox Key)
    {
        public void Apply()
        {
            Binding.Enabled = Enabled.IsChecked == true;
            // Bits other than Ctrl/Alt/Shift (such as Win) are kept as they were.
            uint modifiers = Binding.Modifiers & ~(ModControl | ModAlt | ModShift);
            if (Ctrl.IsChecked == true)
            {
                modifiers |= ModControl;
            }
            if (Alt.IsChecked == true)
            {
                modifiers |= ModAlt;
            }
            if (Shift.IsChecked == true)
            {
                modifiers |= ModShift;
            }
            Binding.Modifiers = modifiers;
            if (Key.SelectedIndex >= 0)
            {
                Binding.Key = KeyChoices[Key.SelectedIndex].Vk;
            }
        }
    }
}
