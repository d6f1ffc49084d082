/*
 * Checks how RecordingController reports a start that cannot go ahead. Options rejected up front
 * leave it Idle and raise no StateChanged event. A start that fails later ends in Failed, raises
 * one event carrying the thrown message, and can still be started again.
 */
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Tests;

public class RecordingControllerTests
{
    [Fact]
    public async Task Start_WithInvalidOptions_ThrowsWhileIdle()
    {
        await using var controller = new RecordingController();
        var states = new List<RecorderState>();
        controller.StateChanged += (_, e) => states.Add(e.State);

        // A window target with no window chosen is invalid, so the throw comes from validation
        // before any state is entered.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => controller.StartAsync(new RecordingOptions { TargetKind = CaptureTargetKind.Window }));

        Assert.Equal(RecorderState.Idle, controller.State);
        Assert.Empty(states);
    }

    [Fact]
    public async Task Start_WithoutDirect3D_EndsFailedWithItsMessageAndAllowsTheNextStart()
    {
        var folder = Path.Combine(Path.GetTempPath(), "screencraft-controller-" + Guid.NewGuid().ToString("N"));
        var monitor = new MonitorInfo(1, @"\\.\DISPLAY1", "Layar utama", new PixelRect(0, 0, 640, 480),
            new PixelRect(0, 0, 640, 440), true, 96);
        var options = new RecordingOptions { TargetKind = CaptureTargetKind.Monitor, Monitor = monitor };
        options.Output.Directory = folder;
        await using var controller = new RecordingController();
        var failures = new List<string?>();
        controller.StateChanged += (_, e) =>
        {
            if (e.State == RecorderState.Failed) failures.Add(e.Message);
        };

        // This machine has ffmpeg but no Direct3D, so the start fails at the device.
        var first = await Assert.ThrowsAnyAsync<Exception>(() => controller.StartAsync(options));
        Assert.Equal(RecorderState.Failed, controller.State);
        Assert.Equal([first.Message], failures);

        // A second start from Failed is not refused as busy. It fails the same way and raises a
        // second Failed event.
        var second = await Assert.ThrowsAnyAsync<Exception>(() => controller.StartAsync(options));
        Assert.Equal(first.GetType(), second.GetType());
        Assert.Equal(2, failures.Count);
        // Directory.Delete throws if the folder is missing, so this line relies on the failed
        // start having already created the output folder.
        Directory.Delete(folder, true);
    }
}
