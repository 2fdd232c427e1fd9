/*
 * Drives the program through the shared singletons that all these tests reuse:
 * `LicenseManager.Shared` holds the licence state, and `AppModel.Shared` holds the library, the
 * viewer and the selection. Most tests first call `TestApp.StartTrial`, then open fixtures, then
 * read the model or the visual tree of a `MainWindow`. Since that state outlives each test, tests
 * that depend on a clean start reset it themselves. Exports are checked by reading the written
 * files back, and copying by reading the clipboard back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using Xunit;

namespace DICOMView.Tests;

/// <summary>The program's start, its licence gate and what it does with an open image.</summary>
public class AppTests
{
    /// <summary>
    /// A `--selftest` run must end with exit code 0.
    /// </summary>
    [Fact]
    public void SelfTestPasses() => Assert.Equal(0, Program.Main(["--selftest"]));

    [AvaloniaFact]
    public void FirstRunShowsActivationAndTrialButtonOpensViewer()
    {
        // The namespace is set before `ResetAll` and `Refresh` so that both act on the same store;
        // with it cleared, the window opens on the activation view rather than the sidebar.
        TrialStore.Namespace = ".tests";
        TrialStore.ResetAll();
        LicenseManager.Shared.Refresh();
        var window = new MainWindow();
        window.Show();
        Assert.Empty(window.GetVisualDescendants().OfType<SidebarView>());
        var trial = window.GetVisualDescendants().OfType<ActivationView>().Single()
            .GetVisualDescendants().OfType<Button>().First(b => b.Content is TextBlock { Text: "Free trial for 15 days" });

        // The click is raised as a routed event, and the sidebar's arrival is waited for rather
        // than asserted at once.
        trial.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        TestApp.WaitFor(() => window.GetVisualDescendants().OfType<SidebarView>().Any());

        Assert.IsType<LicenseState.Trial>(LicenseManager.Shared.State);
        Assert.Empty(window.GetVisualDescendants().OfType<ActivationView>());
        window.Close();
    }

    [AvaloniaFact]
    public void OpeningAFileFillsTheLibraryAndShowsItsImage()
    {
        TestApp.StartTrial();
        var window = new MainWindow();
        window.Show();
        TestApp.Open("ct.dcm");

        var series = Assert.Single(AppModel.Shared.Library.AllSeries);
        Assert.Equal(series, AppModel.Shared.Viewer.Series);
        // The ct.dcm fixture is 64 by 64, so the rendered frame keeps the stored size.
        Assert.Equal((64, 64), (AppModel.Shared.Viewer.Rendered!.Width, AppModel.Shared.Viewer.Rendered.Height));
        // The thumbnail is waited for, not assumed present straight after opening, and it is 96
        // pixels wide whatever the image size.
        TestApp.WaitFor(() => series.Thumbnail != null);
        Assert.Equal(96, series.Thumbnail!.PixelSize.Width);
        Assert.Contains(window.GetVisualDescendants().OfType<ViewerView>(), v => v.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void ExportWritesPngJpegAndTiff()
    {
        TestApp.StartTrial();
        TestApp.Open("ct.dcm");
        var folder = Directory.CreateTempSubdirectory().FullName;
        // TIFF is checked through LibTiff's width and length tags; PNG and JPEG are decoded with
        // SkiaSharp.
        foreach (var name in new[] { "a.png", "a.jpg", "a.tif" })
        {
            var path = Path.Combine(folder, name);
            Assert.True(AppModel.Shared.ExportImage(path));
            if (name.EndsWith(".tif"))
            {
                using var tiff = Tiff.Open(path, "r");
                Assert.Equal(64, tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                Assert.Equal(64, tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
            }
            else
            {
                using var bitmap = SKBitmap.Decode(path);
                Assert.Equal((64, 64), (bitmap.Width, bitmap.Height));
            }
        }
        Directory.Delete(folder, true);
    }

    [AvaloniaFact]
    public async Task CopyPutsPngOnTheClipboard()
    {
        TestApp.StartTrial();
        var window = new MainWindow();
        window.Show();
        TestApp.UseAsMainWindow(window);
        TestApp.Open("rgb.dcm");

        Assert.True(AppModel.Shared.CopyImage());

        // The clipboard must hold PNG bytes under `ClipboardImage.PngFormat` that decode to
        // rgb.dcm's 16 by 16 size.
        var png = Assert.IsType<byte[]>(await window.Clipboard!.GetDataAsync(ClipboardImage.PngFormat));
        using var bitmap = SKBitmap.Decode(png);
        Assert.Equal((16, 16), (bitmap.Width, bitmap.Height));
    }

    [AvaloniaFact]
    public void OpeningAfterHidePatientDataWasToggledKeepsTheListOnTheSelectedSeries()
    {
        TestApp.StartTrial();
        var window = new MainWindow();
        window.Show();
        TestApp.Open("ct.dcm", "mf.dcm");
        var viewer = AppModel.Shared.Viewer;
        // Toggling twice leaves the flag at its first value; the later open must still leave the
        // list's selection equal to `SelectedSeries`.
        viewer.HidePatientInfo = !viewer.HidePatientInfo;
        viewer.HidePatientInfo = !viewer.HidePatientInfo;

        AppModel.Shared.Open([TestApp.Fixture("ct_rle.dcm")]);
        TestApp.WaitFor(() => !AppModel.Shared.Library.IsLoading);

        var list = window.GetVisualDescendants().OfType<SidebarView>().Single()
            .GetVisualDescendants().OfType<ListBox>().Single();
        Assert.Equal(AppModel.Shared.SelectedSeries, list.SelectedItem);
        window.Close();
    }

    [AvaloniaFact]
    public void ReopeningLoadedFilesIsNoError()
    {
        TestApp.StartTrial();
        TestApp.Open("ct.dcm");
        var library = AppModel.Shared.Library;
        var errors = 0;
        // The counter is subscribed only around the second open, so reopening an already loaded
        // file must raise no error at all.
        void Count() => errors++;
        library.ErrorOccurred += Count;
        AppModel.Shared.Open([TestApp.Fixture("ct.dcm")]);
        TestApp.WaitFor(() => !library.IsLoading);
        library.ErrorOccurred -= Count;
        Assert.Equal(0, errors);
    }

    [Fact]
    public void SlicesSortTheSameWhateverOrderTheyArriveIn()
    {
        // Two images with instance numbers and one without, whose file name falls between them.
        static ImageItem Item(string name, int? instance)
        {
            // Builds the smallest file the parser takes: "DICM", then, optionally, (0020,0013)
            // with explicit VR IS, a two-byte little-endian length and the number padded with a
            // space, so "1 " has length 2.
            var data = new List<byte>("DICM"u8.ToArray());
            if (instance is int n)
            {
                var value = System.Text.Encoding.ASCII.GetBytes($"{n} ");
                data.AddRange([0x20, 0x00, 0x13, 0x00, (byte)'I', (byte)'S', (byte)value.Length, 0]);
                data.AddRange(value);
            }
            return new ImageItem(name, new DicomCore.DicomFile(data.ToArray()));
        }
        // Each order seeds the series with its first item and then adds all three, that first item
        // included, so a repeat and the item without an instance number must still land in one
        // fixed order.
        var items = new[] { Item("z.dcm", 1), Item("m.dcm", null), Item("a.dcm", 2) };
        var orders = new[] { new[] { 0, 1, 2 }, [1, 2, 0], [2, 0, 1], [2, 1, 0] }.Select(order =>
        {
            var series = new Series("s", "st", items[order[0]]);
            series.Add(order.Select(i => items[i]));
            return string.Join(" ", series.Items.Select(i => i.Path));
        });
        Assert.Single(orders.Distinct());
    }

    [AvaloniaFact]
    public void ClosingASeriesWhileItsFrameDecodesLeavesTheViewerEmpty()
    {
        TestApp.StartTrial();
        TestApp.Open("ct.dcm");
        var viewer = AppModel.Shared.Viewer;
        var series = viewer.Series;
        // Hiding, showing and hiding again in a row must, once things settle, leave no rendered
        // frame and no decode running, so a decode still finishing for the shown series does not
        // fill the viewer.
        viewer.Show(null!);
        viewer.Show(series);
        viewer.Show(null!);
        TestApp.Settle();
        Assert.Null(viewer.Rendered);
        Assert.False(viewer.IsDecoding);
    }
}
