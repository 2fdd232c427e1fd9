/*
 * Draws text over the image in a hit-test-transparent grid of eight text blocks, each placed by
 * its alignment: four corners for data lines and four edge midpoints for orientation markers.
 * Every ViewerState property change schedules a refresh. A _pending flag folds a burst of changes
 * into one Update posted at render priority. Update hides the overlay when there is no dataset or
 * ShowOverlay is off. Otherwise it fills the corners from dataset tags and viewer state, and
 * derives the markers from the image orientation vectors after applying flips and quarter-turn
 * rotations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using DicomCore;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DICOMView;

/// <summary>
/// Text rendered over the image: patient, study and series data in the four corners and the
/// orientation markers at the middle of each side.
/// </summary>
internal sealed class OverlayView : Grid
{
    /// <summary>
    /// A fallback list of font families, so the first one that is available is used.
    /// </summary>
    private static readonly FontFamily Mono = new("Consolas, Cascadia Mono, Menlo, monospace");
    private readonly ViewerState _state;
    private readonly TextBlock _topLeft, _topRight, _bottomLeft, _bottomRight;
    private readonly TextBlock _markTop, _markBottom, _markLeft, _markRight;
    /// <summary>
    /// This flag is true while an Update is posted but has not yet run.
    /// </summary>
    private bool _pending;

    public OverlayView(ViewerState state)
    {
        _state = state;
        // The overlay ignores pointer input, so clicks and drags reach the image underneath.
        IsHitTestVisible = false;
        Margin = new Thickness(10);

        // Corner and Marker add their block to Children themselves. All blocks share the single
        // grid cell, and their alignment alone positions them.
        _topLeft = Corner(HorizontalAlignment.Left, VerticalAlignment.Top);
        _topRight = Corner(HorizontalAlignment.Right, VerticalAlignment.Top);
        _bottomLeft = Corner(HorizontalAlignment.Left, VerticalAlignment.Bottom);
        _bottomRight = Corner(HorizontalAlignment.Right, VerticalAlignment.Bottom);
        _markTop = Marker(HorizontalAlignment.Center, VerticalAlignment.Top);
        _markBottom = Marker(HorizontalAlignment.Center, VerticalAlignment.Bottom);
        _markLeft = Marker(HorizontalAlignment.Left, VerticalAlignment.Center);
        _markRight = Marker(HorizontalAlignment.Right, VerticalAlignment.Center);

        _state.PropertyChanged += (_, _) => ScheduleUpdate();
        // The first fill runs synchronously; later ones go through ScheduleUpdate.
        Update();
    }

    private TextBlock Corner(HorizontalAlignment h, VerticalAlignment v)
    {
        var t = new TextBlock
        {
            HorizontalAlignment = h,
            VerticalAlignment = v,
            TextAlignment = h == HorizontalAlignment.Left
                ? TextAlignment.Left
                : TextAlignment.Right,
            FontFamily = Mono,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            Foreground = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
            Effect = new DropShadowEffect
            {
                BlurRadius = 3,
                OffsetX = 0,
                OffsetY = 0,
                Color = Colors.Black,
                Opacity = 1,
            },
            LineHeight = 15,
        };
        Children.Add(t);
        return t;
    }

    private TextBlock Marker(HorizontalAlignment h, VerticalAlignment v)
    {
        var t = new TextBlock
        {
            HorizontalAlignment = h,
            VerticalAlignment = v,
            FontFamily = Mono,
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.FromArgb(230, 255, 214, 10)),
            Effect = new DropShadowEffect
            {
                BlurRadius = 3,
                OffsetX = 0,
                OffsetY = 0,
                Color = Colors.Black,
                Opacity = 1,
            },
        };
        Children.Add(t);
        return t;
    }

    private void ScheduleUpdate()
    {
        // If an update is already queued, it will read the latest state anyway, so nothing more is
        // posted.
        if (_pending)
            return;
        _pending = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before Update runs, so a change raised during Update queues a
            // fresh pass.
            _pending = false;
            Update();
        }, DispatcherPriority.Render);
    }

    private void Update()
    {
        var ds = _state.CurrentDataset;
        IsVisible = ds != null && _state.ShowOverlay;
        // When the overlay is hidden, the old texts are left in place and simply not shown.
        if (!IsVisible || ds == null)
            return;

        // Each corner's lines are joined with newlines; an empty list gives empty text.
        _topLeft.Text = string.Join("\n", TopLeft(ds));
        _topRight.Text = string.Join("\n", TopRight(ds));
        _bottomLeft.Text = string.Join("\n", BottomLeft(ds));
        _bottomRight.Text = string.Join("\n", BottomRight());

        var o = OrientationLabels();
        _markTop.Text = o.top;
        _markBottom.Text = o.bottom;
        _markLeft.Text = o.left;
        _markRight.Text = o.right;
    }

    private List<string> TopLeft(DicomDataset ds)
    {
        if (_state.HidePatientInfo)
            return [L.T("Patient data hidden")];
        var r = new List<string>();
        var name = ds.String(DicomTag.PatientName);
        if (name != null)
            r.Add(DicomFormat.PersonName(name));
        var id = ds.String(DicomTag.PatientID);
        if (id != null)
            r.Add("ID: " + id);
        var bits = new List<string>();
        var dob = DicomFormat.Date(ds.String(DicomTag.PatientBirthDate));
        if (dob != null)
            bits.Add(dob);
        var age = ds.String(DicomTag.PatientAge);
        if (age != null)
            bits.Add(age);
        var sex = ds.String(DicomTag.PatientSex);
        if (sex != null)
            bits.Add(sex);
        // Birth date, age and sex share one line separated by two spaces. Only the values that are
        // present appear, and the line is omitted when all three are missing.
        if (bits.Count > 0)
            r.Add(string.Join("  ", bits));
        return r;
    }

    private List<string> TopRight(DicomDataset ds)
    {
        var r = new List<string>();
        // Hiding patient data drops only the institution here; the study and series lines remain.
        if (!_state.HidePatientInfo)
        {
            var inst = ds.String(DicomTag.InstitutionName);
            if (inst != null)
                r.Add(inst);
        }
        var desc = ds.String(DicomTag.StudyDescription);
        if (desc != null)
            r.Add(desc);
        var date = DicomFormat.Date(ds.String(DicomTag.StudyDate));
        // The time is shown only with a date; a study time without a study date is not shown.
        if (date != null)
        {
            var time = DicomFormat.Time(ds.String(DicomTag.StudyTime));
            r.Add(date + (time != null ? " " + time : ""));
        }
        var seriesBits = new List<string>();
        var modality = ds.String(DicomTag.Modality);
        if (modality != null)
            seriesBits.Add(modality);
        var series = ds.String(DicomTag.SeriesDescription);
        if (series != null)
            seriesBits.Add(series);
        if (seriesBits.Count > 0)
            r.Add(string.Join(" · ", seriesBits));
        // The model name is preferred, and the manufacturer is used only when the model name is
        // absent.
        var model = ds.String(DicomTag.ManufacturerModelName) ?? ds.String(DicomTag.Manufacturer);
        if (model != null)
            r.Add(model);
        return r;
    }

    private List<string> BottomLeft(DicomDataset ds)
    {
        var ci = CultureInfo.CurrentCulture;
        var r = new List<string>();
        var series = ds.Int(DicomTag.SeriesNumber);
        if (series is { } sn)
            r.Add($"{L.T("Series")} {sn}");
        // FrameIndex is zero-based and shown one-based: index 0 of 12 reads "Image 1 / 12".
        if (_state.FrameCount > 0)
            r.Add($"{L.T("Image")} {_state.FrameIndex + 1} / {_state.FrameCount}");
        // A second counter appears only for items with more than one frame, giving the frame's
        // position within that item.
        if (_state.CurrentRef is { } cr && cr.Item.FrameCount > 1)
            r.Add($"{L.T("Frame")} {cr.Frame + 1} / {cr.Item.FrameCount}");
        var loc = ds.Double(DicomTag.SliceLocation);
        // Formatted with the current culture, so -12.5 becomes "-12.50", or "-12,50" where the
        // comma is the decimal separator.
        if (loc is { } l)
            r.Add($"{L.T("Location")} {l.ToString("0.00", ci)} mm");
        var th = ds.Double(DicomTag.SliceThickness);
        if (th is { } t)
            r.Add($"{L.T("Thickness")} {t.ToString("0.00", ci)} mm");
        if (_state.DecodedFrame is { } f)
            r.Add($"{f.Width} × {f.Height}");
        return r;
    }

    private List<string> BottomRight()
    {
        var r = new List<string>();
        if (_state.CursorValueText is { } pv)
            r.Add(pv);
        // Window and level are left out for color images. Both are rounded half away from zero
        // first, so a width of 399.5 shows as 400.
        if (_state.Window is { } w && !_state.IsColor)
            r.Add($"W {DicomFormat.Number(Math.Round(w.Width, MidpointRounding.AwayFromZero))}  L {DicomFormat.Number(Math.Round(w.Center, MidpointRounding.AwayFromZero))}");
        // Zoom is shown as a rounded percentage: 1.255 gives 125.5, which rounds to 126%.
        r.Add($"{L.T("Zoom")} {(int)Math.Round(_state.Zoom * 100, MidpointRounding.AwayFromZero)}%");
        var ts = _state.CurrentRef?.Item.File.TransferSyntax;
        // The transfer syntax name appears only for encapsulated syntaxes; native pixel data shows
        // nothing here.
        if (ts != null && ts.IsEncapsulated)
            r.Add(ts.Name);
        // The disclaimer is always the last line.
        r.Add(L.T("Not for diagnostic use"));
        return r;
    }

    private (string top, string bottom, string left, string right) OrientationLabels()
    {
        // At least six values are needed: 0–2 are the row direction and 3–5 the column direction.
        // Without a current image or enough values, all four markers are blank.
        if (_state.CurrentImage is not { } img ||
            img.ImageOrientation(_state.CurrentRef?.Frame ?? 0) is not { Length: >= 6 } io)
            return ("", "", "", "");
        double[] r = [io[0], io[1], io[2]];
        double[] c = [io[3], io[4], io[5]];
        // A horizontal flip reverses the row direction, and a vertical flip reverses the column
        // direction.
        if (_state.FlipH) r = Neg(r);
        if (_state.FlipV) c = Neg(c);
        // Each step is a quarter turn in which the new row is the negated old column and the new
        // column is the old row. After one step, the label that was at the top appears at the
        // right. A Rotation of zero or less leaves both vectors unchanged.
        for (var i = 0; i < _state.Rotation; i++)
        {
            var nr = Neg(c);
            c = r;
            r = nr;
        }
        // Rows run left to right and columns top to bottom, so the top shows the negated column,
        // the bottom the column, the left the negated row and the right the row.
        return (
            PatientOrientation.Label(Neg(c)),
            PatientOrientation.Label(c),
            PatientOrientation.Label(Neg(r)),
            PatientOrientation.Label(r));
    }

    /// <summary>
    /// Neg builds a new array, so negating never changes io or the vectors it was given.
    /// </summary>
    private static double[] Neg(double[] v) => v.Select(x => -x).ToArray();
}
