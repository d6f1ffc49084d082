/*
 * Covers how AppSettings round-trips through SettingsStore, and the checks made by
 * RecordingOptions.Validate. The settings test writes, overwrites and finally deletes
 * AppPaths.SettingsFile, so it depends on that one shared file. Each validation row breaks one
 * part of otherwise valid options and expects that part to be named in the error message.
 */
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.Core.Tests;

public class SettingsAndOptionsTests
{
    [Fact]
    public void Settings_SaveAndLoadBack_WithEnumsAsNamesAndMissingValuesDefaulted()
    {
        var settings = new AppSettings { CountdownSeconds = 7, FFmpegPath = "/opt/ffmpeg" };
        settings.Output.Directory = Path.GetTempPath();
        settings.Output.AlphaQuality = AlphaQuality.Lossless;
        settings.Audio.Mode = AudioMixMode.SeparateTracks;
        settings.StartStop.Enabled = false;

        Assert.True(SettingsStore.Save(settings));
        var json = File.ReadAllText(AppPaths.SettingsFile);
        // Enums are stored by name, so the JSON holds the quoted member name and not its number.
        Assert.Contains("\"SeparateTracks\"", json);

        var loaded = SettingsStore.Load();
        Assert.Equal(7, loaded.CountdownSeconds);
        Assert.Equal("/opt/ffmpeg", loaded.FFmpegPath);
        Assert.Equal(AlphaQuality.Lossless, loaded.Output.AlphaQuality);
        Assert.Equal(AudioMixMode.SeparateTracks, loaded.Audio.Mode);
        Assert.False(loaded.StartStop.Enabled);

        // A file without a property keeps its default; an empty folder gets the default folder.
        File.WriteAllText(AppPaths.SettingsFile, "{\"Output\":{\"Directory\":\"\"},\"PauseResume\":{\"Key\":80}}");
        loaded = SettingsStore.Load();
        Assert.True(loaded.PauseResume.Enabled);
        Assert.Equal(AppPaths.DefaultOutputDirectory, loaded.Output.Directory);

        // Unparseable JSON yields default settings without throwing; 3 is the default countdown.
        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        Assert.Equal(3, SettingsStore.Load().CountdownSeconds);
        File.Delete(AppPaths.SettingsFile);
    }

    /// <summary>
    /// Each row pairs a word expected in the message with options lacking exactly one thing: the
    /// target for each kind, a frame rate on either side of the accepted range, or any output
    /// format.
    /// </summary>
    public static TheoryData<string, RecordingOptions> InvalidOptions => new()
    {
        { "Monitor", new RecordingOptions { TargetKind = CaptureTargetKind.Monitor } },
        { "Window", new RecordingOptions { TargetKind = CaptureTargetKind.Window } },
        { "Region", new RecordingOptions { TargetKind = CaptureTargetKind.Region } },
        { "FrameRate", WithOutput(o => o.FrameRate = 0) },
        { "FrameRate", WithOutput(o => o.FrameRate = 241) },
        { "format", WithOutput(o => o.WriteMp4 = false) },
    };

    /// <summary>
    /// A region target with a shape is complete, so the changed output is the only thing left that
    /// can fail.
    /// </summary>
    private static RecordingOptions WithOutput(Action<OutputOptions> change)
    {
        var output = new OutputOptions();
        change(output);
        return new RecordingOptions
        {
            TargetKind = CaptureTargetKind.Region,
            Shape = new EllipseShape(new PixelRect(0, 0, 10, 10)),
            Output = output,
        };
    }

    [Theory]
    [MemberData(nameof(InvalidOptions))]
    public void Validate_RejectsEachMissingPart(string expected, RecordingOptions options)
    {
        var error = Assert.Throws<InvalidOperationException>(options.Validate);
        Assert.Contains(expected, error.Message);
    }

    /// <summary>
    /// Proves the base options pass, so each row above fails only because of its own change.
    /// </summary>
    [Fact]
    public void Validate_AcceptsTheOptionsTheRowsStartFrom() => WithOutput(_ => { }).Validate();
}
