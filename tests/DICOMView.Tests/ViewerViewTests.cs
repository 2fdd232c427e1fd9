/*
 * Drives the real MainWindow on the headless platform with simulated mouse and key input, then
 * checks the shared ViewerState or the rendered pixels. Each test starts a trial, opens a fixture
 * in the process-wide model and picks a tool before sending input. Helpers map pixel coordinates
 * of the 64×64 CT to window points through the ViewerCanvas bounds. They run the UI dispatcher
 * after input, because its effects are posted rather than applied at once.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace DICOMView.Tests;

/// <summary>The viewer's mouse tools, measurements, cine bar and keys, used through the main window.</summary>
public class ViewerViewTests
{
    /// <summary>
    /// Shared across tests, so each test reaches a known state only through Start reopening its
    /// fixture.
    /// </summary>
    private static ViewerState Viewer => AppModel.Shared.Viewer;

    /// <summary>Shows the main window behind a fresh trial with the fixture open and the tool chosen.</summary>
    private static Window Start(string fixture, Tool tool = Tool.WindowLevel)
    {
        TestApp.StartTrial();
        var window = new MainWindow();
        window.Show();
        TestApp.Open(fixture);
        Viewer.Tool = tool;
        // Pending jobs run and layout is forced so the canvas has real Bounds before At reads
        // them.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return window;
    }

    /// <summary>The window point over pixel (x, y) of the 64×64 CT, unrotated, at Zoom 1.</summary>
    private static Point At(Window window, double x, double y)
    {
        var canvas = window.GetVisualDescendants().OfType<ViewerCanvas>().Single();
        // Screen units per image pixel, with the image fitted to the shorter side. On a 640×480
        // canvas s is 7.5, so pixel (42, 32) lands at (395, 240).
        var s = Math.Min(canvas.Bounds.Width, canvas.Bounds.Height) / 64;
        return canvas.TranslatePoint(new Point(canvas.Bounds.Width / 2 + (x - 32) * s, canvas.Bounds.Height / 2 + (y - 32) * s), window)!.Value;
    }

    private static void Drag(Window window, Point from, Point to, MouseButton button = MouseButton.Left)
    {
        // Down, move and up in one go; when from equals to, this acts as a plain click.
        window.MouseDown(from, button);
        window.MouseMove(to);
        window.MouseUp(to, button);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Is the window's pixel under the point drawn in MeasureBrush yellow?</summary>
    private static bool IsYellow(Window window, Point p)
    {
        using var frame = window.CaptureRenderedFrame()!.Lock();
        // The headless frame is RGBA: red in the low byte, blue in the third.
        var rgba = Marshal.ReadInt32(frame.Address, (int)p.Y * frame.RowBytes + (int)p.X * 4);
        // Yellow has high red and low blue, so a red-minus-blue gap above 100 separates it from
        // grey image pixels.
        return (rgba & 0xFF) - ((rgba >> 16) & 0xFF) > 100;
    }

    [AvaloniaFact]
    public void LengthReadsMillimetresAndStaysOnItsPixelsWhenRotated()
    {
        var window = Start("ct.dcm", Tool.Measure);
        // A 20-pixel horizontal line; reading 10.0 mm means the fixture spans 0.5 mm per pixel
        // along the row.
        Drag(window, At(window, 22, 32), At(window, 42, 32));

        var length = Assert.Single(Viewer.CurrentMeasurements);
        Assert.Equal("10.0 mm", Viewer.LengthText(length.Points[0], length.Points[1]));
        // Pixel 27 lies on the drawn line between 22 and 42.
        Assert.True(IsYellow(window, At(window, 27, 32)));
        // A quarter turn clockwise shows pixel (x, y) where (64 - y, x) was.
        Viewer.Rotate(true);
        Dispatcher.UIThread.RunJobs();
        // Pixel (27, 32) now shows at (64 - 32, 27), that is (32, 27).
        Assert.True(IsYellow(window, At(window, 32, 27)));
        // The old screen spot is clear, so the measurement turned with the image and did not stay
        // fixed on screen.
        Assert.False(IsYellow(window, At(window, 27, 32)));
        window.Close();
    }

    [AvaloniaFact]
    public void ThreeClicksMakeAnAngle()
    {
        var window = Start("ct.dcm", Tool.Angle);
        // Three zero-length drags act as clicks. The vertex is (32, 32), one arm points right to
        // (42, 32) and the other up to (32, 22), so the angle is 90°.
        foreach (var (x, y) in new[] { (42, 32), (32, 32), (32, 22) })
            Drag(window, At(window, x, y), At(window, x, y));

        Assert.Equal("90.0°", Viewer.AngleText(Assert.Single(Viewer.CurrentMeasurements).Points));
        window.Close();
    }

    [AvaloniaFact]
    public void WindowLevelDragWidensTheWindow()
    {
        var window = Start("ct.dcm");
        Drag(window, At(window, 32, 32), At(window, 52, 32));

        Assert.True(Viewer.Window!.Value.Width > 400);
        window.Close();
    }

    [AvaloniaFact]
    public void PixelValueShowsTheHounsfieldUnitsUnderThePointer()
    {
        var window = Start("ct.dcm", Tool.Probe);
        // The .5 offsets place the pointer inside pixel (45, 32), away from its edges.
        window.MouseMove(At(window, 45.5, 32.5));

        var overlay = window.GetVisualDescendants().OfType<OverlayView>().Single();
        // The overlay text is updated through the dispatcher, so the test waits instead of
        // checking once.
        TestApp.WaitFor(() => overlay.Children.OfType<TextBlock>().Any(t => t.Text?.Contains("X 45  Y 32") == true && t.Text.Contains("220 HU")));
        window.Close();
    }

    [AvaloniaFact]
    public void RightClickRemovesAMeasurement()
    {
        var window = Start("ct.dcm", Tool.Measure);
        Drag(window, At(window, 22, 32), At(window, 42, 32));
        // A right click at (30, 32) falls on the line drawn from 22 to 42.
        Drag(window, At(window, 30, 32), At(window, 30, 32), MouseButton.Right);

        Assert.Empty(Viewer.CurrentMeasurements);
        window.Close();
    }

    [AvaloniaFact]
    public void PlayAdvancesTheFrames()
    {
        var window = Start("mf.dcm");
        // The label comes through L.T, so the button is found in whatever language is active.
        var play = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == L.T("Play"));
        var centre = play.TranslatePoint(new Point(play.Bounds.Width / 2, play.Bounds.Height / 2), window)!.Value;
        Drag(window, centre, centre);

        // The dispatcher looks at its timers only after running a job, so each wait posts one.
        TestApp.WaitFor(() =>
        {
            Dispatcher.UIThread.Post(() => { });
            return Viewer.FrameIndex > 0;
        });
        // Playback is stopped so its timer does not keep changing the shared viewer after the
        // test.
        Viewer.IsPlaying = false;
        window.Close();
    }

    [AvaloniaFact]
    public void ArrowHomeAndEndKeysMoveThroughTheFrames()
    {
        var window = Start("mf.dcm");
        window.KeyPress(Key.End, RawInputModifiers.None);
        // End lands on index 4, the fixture's last frame.
        Assert.Equal(4, Viewer.FrameIndex);
        window.KeyPress(Key.Home, RawInputModifiers.None);
        // Home resets to 0, so Right gives 1 whatever frame was showing before.
        window.KeyPress(Key.Right, RawInputModifiers.None);
        Assert.Equal(1, Viewer.FrameIndex);
        window.Close();
    }

    [AvaloniaFact]
    public void PresetsButtonListsTheImagesWindowsAndAppliesOne()
    {
        var window = Start("ct.dcm");
        var button = window.GetVisualDescendants().OfType<DropDownButton>()
            .Single(b => ToolTip.GetTip(b) is "Window/level presets");
        Click(window, button);

        var items = ((MenuFlyout)button.Flyout!).Items.OfType<MenuItem>().ToList();
        // The image's own windows appear as numbered presets next to the named ones.
        Assert.Contains(items, i => i.Header is "Preset 1  (W 400 L 40)");
        var lung = items.Single(i => i.Header is "Lung  (W 1500 L -600)");
        // The item must be laid out and visible, or the click on its centre would miss.
        Assert.True(lung.IsEffectivelyVisible && lung.Bounds.Width > 100);
        Click(window, lung);

        Assert.Equal((1500, -600), (Viewer.Window!.Value.Width, Viewer.Window.Value.Center));
    }

    private static void Click(Window window, Control control)
    {
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
