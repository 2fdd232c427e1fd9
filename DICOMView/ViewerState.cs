using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using DicomCore;

namespace DICOMView
{
	/// <summary>
	/// Current view state for one image window, and its series.
	///
	/// Windowing: a window/level the user adjusted takes priority, then the
	/// first window stored in the data, then a window covering all the values.
	/// A color image uses the identity window.
	/// </summary>
	internal sealed class ViewerState : Observable
	{
		private Series _series;
		public Series Series { get => _series; private set => Set(ref _series, value); }

		public int FrameCount => Series?.Frames.Count ?? 0;

		public string FrameText => $"{FrameIndex + 1} / {FrameCount}";

		private int _frameIndex;
		public int FrameIndex
		{
			get => _frameIndex;
			set
			{
				// The upper bound is kept at 0 or more, so an empty series clamps to 0 rather than
				// throwing.
				var i = Math.Clamp(value, 0, Math.Max(FrameCount - 1, 0));
				var old = _frameIndex;
				if (Set(ref _frameIndex, i))
				{
					Raise(nameof(FrameText));
					// A cleared selection still raises FrameText, but the frame reloads only when
					// the index really moved.
					if (i != old) LoadCurrentFrame();
				}
			}
		}

		private double _zoom = 1;
		private Vector _pan;
		private int _rotation;
		private bool _flipH;
		private bool _flipV;
		public double Zoom { get => _zoom; set => Set(ref _zoom, value); }
		public Vector Pan { get => _pan; set => Set(ref _pan, value); }
		public int Rotation { get => _rotation; set => Set(ref _rotation, value); }
		public bool FlipH { get => _flipH; set => Set(ref _flipH, value); }
		public bool FlipV { get => _flipV; set => Set(ref _flipV, value); }

		private bool _smoothing = Settings.Shared.Smoothing;
		public bool Smoothing
		{
			get => _smoothing;
			set { if (Set(ref _smoothing, value)) { Settings.Shared.Smoothing = value; Settings.Shared.Save(); } }
		}

		private Tool _tool;
		public Tool Tool { get => _tool; set => Set(ref _tool, value); }

		private bool _showOverlay = Settings.Shared.ShowOverlay;
		public bool ShowOverlay
		{
			get => _showOverlay;
			set { if (Set(ref _showOverlay, value)) { Settings.Shared.ShowOverlay = value; Settings.Shared.Save(); } }
		}

		private bool _hidePatientInfo;
		public bool HidePatientInfo { get => _hidePatientInfo; set => Set(ref _hidePatientInfo, value); }

		private bool _showTags;
		public bool ShowTags { get => _showTags; set => Set(ref _showTags, value); }

		/// <summary>Measurements in the current frame</summary>
		public IReadOnlyList<Measurement> CurrentMeasurements
			=> CurrentRef is { } r && _measurements.TryGetValue(r, out var l) ? l : [];

		/// <summary>Does any frame have measurements? (to show the clear button)</summary>
		public bool HasMeasurements => _measurements.Values.Any(l => l.Count > 0);

		/// <summary>Measurements tied to a frame</summary>
		private readonly Dictionary<FrameRef, List<Measurement>> _measurements = [];

		/// <summary>Notify if an annotation view needs to update</summary>
		public event Action MeasurementsChanged;

		/// <summary>Add a measurement to the current frame</summary>
		public void AddMeasurement(Measurement m)
		{
			if (CurrentRef is not { } r) return;
			if (!_measurements.TryGetValue(r, out var list))
				_measurements[r] = list = [];
			list.Add(m);
			MeasurementsDidChange();
		}

		/// <summary>Replace the last measurement of the current frame</summary>
		public void UpdateLastMeasurement(Measurement m)
		{
			if (CurrentRef is not { } r || !_measurements.TryGetValue(r, out var list) || list.Count == 0) return;
			list[list.Count - 1] = m;
			MeasurementsDidChange();
		}

		/// <summary>Remove a measurement of the current frame</summary>
		public void RemoveMeasurement(Guid id)
		{
			if (CurrentRef is not { } r || !_measurements.TryGetValue(r, out var list)) return;
			list.RemoveAll(m => m.Id == id);
			MeasurementsDidChange();
		}

		/// <summary>Clear the measurements of the current frame, or of all frames</summary>
		public void ClearMeasurements(bool allFrames = false)
		{
			if (allFrames)
				_measurements.Clear();
			else if (CurrentRef is { } r)
				_measurements.Remove(r);
			MeasurementsDidChange();
		}

		private void MeasurementsDidChange()
		{
			Raise(nameof(HasMeasurements));
			Raise(nameof(CurrentMeasurements));
			MeasurementsChanged?.Invoke();
		}

		/// <summary>Physical distance between pixels.  `(Item1: row, Item2: column)`</summary>
		public (double, double)? PixelSpacing => CurrentImage?.PixelSpacing(CurrentFrameNumber);

		/// <summary>Is the current image a CT (values in HU)?</summary>
		public bool IsCT => CurrentDataset?.String(DicomTag.Modality) == "CT";

		/// <summary>Display text for a line segment, the (pt.X, pt.Y) are pixels</summary>
		public string LengthText(Point a, Point b)
		{
			var culture = System.Globalization.CultureInfo.CurrentCulture;
			var dx = b.X - a.X;
			var dy = b.Y - a.Y;
			if (PixelSpacing is (var r, var c))
			{
				// Spacing is (row, column): x distances scale by the column spacing, y by the row
				// spacing. Example: dx 10, dy 0 at 0.5 mm gives 5.0 mm; results of 100 mm or more
				// are shown in cm.
				var mm = Math.Sqrt(dx * c * (dx * c) + dy * r * (dy * r));
				if (mm < 100)
					return mm.ToString("0.0", culture) + " mm";
				else
					return (mm / 10).ToString("0.0", culture) + " cm";
			}
			return Math.Sqrt(dx * dx + dy * dy).ToString("0.0", culture) + " px";
		}

		/// <summary>Display text of the angle ∠p0 p1 p2, scaled by the pixel spacing if known</summary>
		public string AngleText(IReadOnlyList<Point> p)
		{
			if (p.Count != 3) return "";
			var (spR, spC) = PixelSpacing ?? (1, 1);
			var v1 = ((p[0].X - p[1].X) * spC, (p[0].Y - p[1].Y) * spR);
			var v2 = ((p[2].X - p[1].X) * spC, (p[2].Y - p[1].Y) * spR);
			// atan2 of the cross and dot products gives the angle between the vectors without
			// dividing by their lengths, so zero-length legs do not throw. Abs makes the result
			// 0–180° whatever the point order.
			var rad = Math.Abs(Math.Atan2(v1.Item1 * v2.Item2 - v1.Item2 * v2.Item1, v1.Item1 * v2.Item1 + v1.Item2 * v2.Item2));
			return (rad * 180 / Math.PI).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "°";
		}

		private Point? _cursorPixel;
		/// <summary>The pixel the cursor is hovering over.  Shows its value in the info line</summary>
		public Point? CursorPixel { get => _cursorPixel; set => Set(ref _cursorPixel, value); }

		/// <summary>Info line text for the hovered pixel</summary>
		public string CursorValueText
		{
			get
			{
				if (CursorPixel is not { } p || DecodedFrame is not { } f) return null;
				var x = (int)System.Math.Floor(p.X);
				var y = (int)System.Math.Floor(p.Y);
				if (f.IsColor)
				{
					if (f.RgbValueAt(x, y) is not { } c) return null;
					return $"X {x}  Y {y}  RGB {c.Item1}, {c.Item2}, {c.Item3}";
				}
				if (f.ValueAt(x, y) is not { } value0 || CurrentImage is not { } img) return null;
				var (slope, intercept) = img.Rescale(CurrentFrameNumber);
				var value = value0 * slope + intercept;
				// HU is shown only for CT with a nonzero intercept, which is taken as the sign
				// that values were rescaled.
				var unit = (IsCT && intercept != 0) ? " HU" : "";
				// Rounded to two decimals, with halves away from zero.
				return $"X {x}  Y {y}  {L.T("Value")} {DicomFormat.Number(System.Math.Round(value * 100, MidpointRounding.AwayFromZero) / 100)}{unit}";
			}
		}


		// MARK: - Model

		/// <summary>Frame number to pass to the data set (within a file)</summary>
		private int CurrentFrameNumber => CurrentRef?.Frame ?? 0;
		public FrameRef? CurrentRef
			=> Series is { } s && _frameIndex >= 0 && _frameIndex < s.Frames.Count ? s.Frames[_frameIndex] : null;
		public DicomDataset CurrentDataset => CurrentRef?.Item.Dataset;

		public bool IsColor => DecodedFrame?.IsColor == true;

		private RenderedImage _rendered;
		public RenderedImage Rendered { get => _rendered; private set => Set(ref _rendered, value); }

		private DecodedFrame _decodedFrame;
		public DecodedFrame DecodedFrame { get => _decodedFrame; private set => Set(ref _decodedFrame, value); }

		private DicomImage _currentImage;
		public DicomImage CurrentImage { get => _currentImage; private set => Set(ref _currentImage, value); }

		private string _errorMessage;
		public string ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }

		private bool _isDecoding;
		/// <summary>Is there a decoding running in the background? (To show a spinner)</summary>
		public bool IsDecoding { get => _isDecoding; private set => Set(ref _isDecoding, value); }

		/// <summary>Switch to another series</summary>
		public void Show(Series newSeries)
		{
			if (ReferenceEquals(newSeries, Series)) return;
			IsPlaying = false;
			Series = newSeries;
			Raise(nameof(FrameCount));
			// The window is cleared before ResetView and loading, so the first Present of the new
			// series chooses a default window instead of keeping the previous series'.
			_userAdjustedWindow = false;
			Window = null;
			ResetView();
			_cache.RemoveAll();
			if (newSeries != null)
			{
				// Shows the middle image (the one you usually want to see first).
				// A single multi-frame file starts from the first frame
				var pos = (newSeries.Items.Count == 1 && newSeries.Frames.Count > 1) ? 0 : newSeries.Frames.Count / 2;
				Fps = DefaultFps(newSeries);
				// Assigning the same index would not trigger the setter's load, so the frame is
				// loaded explicitly in that case.
				if (FrameIndex == pos) LoadCurrentFrame(); else FrameIndex = pos;
			}
			else
			{
				// Written to the field directly because the FrameIndex setter clamps and would
				// start a load; with no series there is nothing to load.
				_frameIndex = 0;
				Raise(nameof(FrameIndex));
				// A decode still running for the previous series finds a newer id and is dropped.
				_requestId++;
				IsDecoding = false;
				Rendered = null;
				DecodedFrame = null;
				CurrentImage = null;
				ErrorMessage = null;
			}
			Raise(nameof(FrameText));
		}

		/// <summary>Same series, but its frame count changed</summary>
		public void SeriesDidChange()
		{
			Raise(nameof(FrameCount));
			Raise(nameof(FrameText));
			// Shrinking the series may leave the index past the end; it is clamped to the last
			// frame, or to 0 when empty.
			if (FrameIndex >= FrameCount) FrameIndex = Math.Max(0, FrameCount - 1);
			LoadCurrentFrame();
		}

		private static double DefaultFps(Series s)
		{
			try
			{
				// Frame interval is in seconds per frame. Example: 0.04 gives 25 fps, and the
				// result is clamped to 1–60. Any failure reading the image falls back to 10.
				if (s.Items.FirstOrDefault()?.Image().FrameInterval is { } interval && interval > 0)
					return Math.Clamp(1.0 / interval, 1, 60);
			}
			catch { }
			return 10;
		}

		/// <summary>Move the frame position (wrap loops the series)</summary>
		public void Step(int delta, bool wrap = false)
		{
			if (FrameCount <= 0) return;
			var i = FrameIndex + delta;
			// The double modulo keeps the result non-negative for a negative delta. Example: with
			// 10 frames, index 0 and delta -1 gives ((-1 % 10) + 10) % 10 = 9.
			FrameIndex = wrap ? ((i % FrameCount) + FrameCount) % FrameCount : Math.Clamp(i, 0, FrameCount - 1);
		}

		public void GoToFirst() => FrameIndex = 0;
		public void GoToLast() => FrameIndex = Math.Max(0, FrameCount - 1);

		/// <summary>Reset zoom / pan / rotation / flip / invert to the default.  Does not change the window level</summary>
		public void ResetView()
		{
			Zoom = 1;
			Pan = new Vector();
			Rotation = 0;
			FlipH = FlipV = false;
			Invert = false;
		}

		/// <summary>Return the window level to the default</summary>
		public void ResetWindow()
		{
			_userAdjustedWindow = false;
			Window = DefaultWindow();
		}

		/// <summary>
		/// Rotation counts quarter turns 0–3; counterclockwise adds 3, which is -1 mod 4, so the
		/// value never goes negative.
		/// </summary>
		public void Rotate(bool clockwise) => Rotation = (Rotation + (clockwise ? 1 : 3)) % 4;
		public void SetZoom(double z) => Zoom = Math.Clamp(z, 0.05, 40);

		/// <summary>Change the window level by a drag (scaled by the value range)</summary>
		public void AdjustWindow(double dx, double dy)
		{
			if ((Window ?? DefaultWindow()) is not { } current) return;
			double valueScale;
			if (DecodedFrame is { IsColor: false } f && CurrentImage != null)
				valueScale = Math.Max((f.MaxValue - f.MinValue) * Math.Abs(CurrentImage.Rescale(CurrentFrameNumber).Item1), 1);
			else
				valueScale = 256;
			// Example: a rescaled range of 4096 gives k = 4, so one pixel of drag changes the
			// width or center by 8. k never drops below 0.05.
			var k = Math.Max(valueScale / 1024, 0.05);
			// Width is kept at least 1; dragging up (negative dy) raises the center.
			var width = Math.Max(1, current.Width + dx * k * 2);
			var center = current.Center - dy * k * 2;
			_userAdjustedWindow = true;
			Window = new WindowLevel(center, width);
		}

		public void Apply(WindowPreset preset)
		{
			_userAdjustedWindow = true;
			Window = new WindowLevel(preset.Center, preset.Width, preset.Name);
		}
		public void Apply(WindowLevel w)
		{
			_userAdjustedWindow = true;
			Window = w;
		}

		/// <summary>Window levels stored in the current image</summary>
		public IReadOnlyList<WindowLevel> StoredWindows
			=> CurrentImage?.StoredWindows(CurrentFrameNumber) ?? Array.Empty<WindowLevel>();

		/// <summary>Center and width that cover all the data</summary>
		public WindowLevel? FullRangeWindow
		{
			get
			{
				if (DecodedFrame is not { } f || CurrentImage is not { } img) return null;
				var (slope, intercept) = img.Rescale(CurrentFrameNumber);
				return Renderer.FullRangeWindow(f, slope, intercept);
			}
		}

		private WindowLevel? DefaultWindow()
		{
			if (DecodedFrame is not { } f) return null;
			if (f.IsColor) return Renderer.ColorIdentity;
			return StoredWindows is { Count: > 0 } w ? w[0] : FullRangeWindow;
		}

		// MARK: - Display parameters

		/// <summary>Parameters that draw the current image.  <c>null</c> if there is no image</summary>
		public DisplayParameters? DisplayParameters
		{
			get
			{
				if (CurrentImage is not { } img || (Window ?? DefaultWindow()) is not { } w) return null;
				var (slope, intercept) = img.Rescale(CurrentFrameNumber);
				return new DisplayParameters(w)
				{
					Slope = slope,
					Intercept = intercept,
					VoiFunction = img.VoiFunction,
					Monochrome1 = img.Descriptor.IsMonochrome1,
					Invert = Invert,
				};
			}
		}

		private bool _invert;
		public bool Invert
		{
			get => _invert;
			set { if (Set(ref _invert, value)) Rerender(); }
		}

		/// <summary>If True, a manually chosen window level stays across images</summary>
		private bool _userAdjustedWindow;

		private WindowLevel? _window;
		public WindowLevel? Window
		{
			get => _window;
			set { if (Set(ref _window, value)) Rerender(); }
		}

		private void Rerender()
		{
			if (DisplayParameters is not { } p || DecodedFrame is not { } f)
			{
				// Rendered is cleared only when there is no frame at all; a missing window keeps
				// the last rendered image.
				if (DecodedFrame == null) Rendered = null;
				return;
			}
			Rendered = Renderer.Render(f, p);
		}

		/// <summary>Decide the initial window when an image showed up</summary>
		private void Present(DecodedFrame frame, DicomImage image)
		{
			ErrorMessage = null;
			IsDecoding = false;
			// Must be read before DecodedFrame is replaced below, since the comparison is against
			// the previous frame.
			var sizeChanged = DecodedFrame is not { } prev || prev.Width != frame.Width || prev.Height != frame.Height;
			var colorChanged = DecodedFrame?.IsColor != frame.IsColor;

			DecodedFrame = frame;
			CurrentImage = image;

			// A new window is picked when there is none yet, when switching between color and gray
			// (their windows mean different things), or when the size changed and the user never
			// set one. A user-adjusted window survives a size change.
			if (_window == null || colorChanged || (!_userAdjustedWindow && sizeChanged))
			{
				// Initial window.  Color uses the identity
				_window = DefaultWindow();
				Raise(nameof(Window));
			}
			else if (!_userAdjustedWindow && StoredWindows is { Count: > 0 } stored && stored[0] != Window)
			{
				// User has not touched it: apply the window in the new image
				_window = stored[0];
				Raise(nameof(Window));
			}

			Rerender();
			// Measurements belong to a frame: show this frame's
			Raise(nameof(CurrentMeasurements));
			MeasurementsChanged?.Invoke();
		}

		// MARK: - Load data

		/// <summary>Discards stale requests.  Incremented on the UI thread, checked when background work ends</summary>
		private int _requestId;
		private readonly FrameCache _cache = new FrameCache();

		/// <summary>Show the current frame (from cache if possible, else decode on background)</summary>
		public void LoadCurrentFrame()
		{
			if (CurrentRef is not { } reference) return;
			// Every call bumps the id, including cache hits, so a decode still running for an
			// earlier frame finds a newer id when it posts back and drops its result instead of
			// overwriting this frame.
			var id = ++_requestId;

			if (_cache.Get(reference) is { } frame)
			{
				DicomImage img = null;
				// A cached frame can still be shown when reading the image fails, so the failure
				// is ignored here.
				try { img = reference.Item.Image(); } catch { }
				Present(frame, img);
				Prefetch(FrameIndex);
				return;
			}

			IsDecoding = true;
			// The cache is captured in a local so the background task never reads the field from
			// another thread; the cache takes its own lock for Get and Set.
			var cache = _cache;
			_ = Task.Run(() =>
			{
				DicomImage img = null;
				DecodedFrame f = null;
				Exception err = null;
				try
				{
					img = reference.Item.Image();
					f = img.DecodeFrame(reference.Frame);
					cache.Set(reference, f);
				}
				catch (Exception e)
				{
					err = e;
				}
				Dispatcher.UIThread.Post(() =>
				{
					// Only the newest request may touch the view; an older decode that finishes
					// late has already been cached by the background task, so its work is not
					// lost.
					if (id != _requestId) return;    // Another request exists
					IsDecoding = false;
					if (f != null)
					{
						Present(f, img);
					}
					else
					{
						Rendered = null;
						DecodedFrame = null;
						try { CurrentImage = reference.Item.Image(); } catch { CurrentImage = null; }
						ErrorMessage = err?.Message;
					}
					Prefetch(FrameIndex);
				});
			});
		}

		/// <summary>Decode frames near <paramref name="index"/> in the background so stepping is fast</summary>
		private void Prefetch(int index)
		{
			if (Series is not { } s) return;
			// Order of preference: next frame, previous, then further ahead, since stepping
			// forward is the usual case.
			var refs = new[] { 1, -1, 2, 3, -2 }.Select(d => index + d)
				.Where(i => i >= 0 && i < s.Frames.Count)
				.Select(i => s.Frames[i])
				.Where(r => _cache.Get(r) == null).ToList();
			if (refs.Count == 0) return;
			var cache = _cache;
			_ = Task.Run(() =>
			{
				foreach (var r in refs)
				{
					// Checked again on the background thread because another decode may have
					// filled this frame after the list was built.
					if (cache.Get(r) != null) continue;
					// A frame that fails to decode is skipped here; the error is shown only when
					// that frame actually becomes current.
					try { cache.Set(r, r.Item.Image().DecodeFrame(r.Frame)); } catch { }
				}
			});
		}

		// MARK: - Cine

		private bool _isPlaying;
		public bool IsPlaying
		{
			get => _isPlaying;
			set
			{
				if (Set(ref _isPlaying, value))
				{
					if (value) StartCine(); else StopCine();
				}
			}
		}

		public double Fps
		{
			get => _fps;
			set { if (Set(ref _fps, Math.Clamp(value, 1, 60))) RestartCineIfNeeded(); }
		}
		private double _fps = 10;

		/// <summary>Timer that steps the frames during cine playback</summary>
		private DispatcherTimer _cineTimer;

		private void StartCine()
		{
			StopCine();
			// A series of 0 or 1 frames has nothing to play, so playback is switched back off at
			// once.
			if (FrameCount <= 1) { IsPlaying = false; return; }
			// The interval is taken from Fps when the timer starts, which is why an Fps change
			// restarts a running timer.
			_cineTimer = new DispatcherTimer(TimeSpan.FromSeconds(1 / Math.Max(Fps, 1)), DispatcherPriority.Render,
				(_, _) => Step(1, wrap: true));
			_cineTimer.Start();
		}

		private void StopCine()
		{
			_cineTimer?.Stop();
			_cineTimer = null;
		}

		public void RestartCineIfNeeded() { if (IsPlaying) StartCine(); }
	}

	/// <summary>
	/// Least-recently-used cache for decoded frames (limit 1.5 GB of cost, 400 frames)
	/// </summary>
	internal sealed class FrameCache
	{
		/// <summary>Cost upper bound (4 per gray value + 1 per RGB byte)</summary>
		private const long CostLimit = 1_500_000_000;
		private const int CountLimit = 400;

		private readonly System.Threading.Lock _lock = new();
		private readonly Dictionary<FrameRef, LinkedListNode<(FrameRef key, DecodedFrame frame, long cost)>> _map = [];
		private readonly LinkedList<(FrameRef key, DecodedFrame frame, long cost)> _order = new();
		private long _total;

		public DecodedFrame Get(FrameRef r)
		{
			lock (_lock)
			{
				if (!_map.TryGetValue(r, out var node)) return null;
				_order.Remove(node);
				_order.AddFirst(node);
				return node.Value.frame;
			}
		}

		public void Set(FrameRef r, DecodedFrame frame)
		{
			// Gray values count 4 each and RGB bytes 1 each. Example: a 512×512 gray frame costs
			// 262,144 × 4 = 1,048,576.
			var cost = frame.Gray.Length * 4L + frame.Rgb.Length;
			lock (_lock)
			{
				// Replacing an existing key first subtracts its old cost, so the running total
				// stays equal to the sum of the stored costs.
				if (_map.Remove(r, out var old)) { _order.Remove(old); _total -= old.Value.cost; }
				_map[r] = _order.AddFirst((r, frame, cost));
				_total += cost;
				// Evicts from the tail (least recently used) until both limits hold. A single
				// frame costing more than the limit evicts everything, itself included, and the
				// loop stops once the list is empty.
				while (_total > CostLimit || _map.Count > CountLimit)
				{
					var last = _order.Last;
					if (last == null) break;
					_order.RemoveLast();
					_map.Remove(last.Value.key);
					_total -= last.Value.cost;
				}
			}
		}

		public void RemoveAll()
		{
			lock (_lock) { _map.Clear(); _order.Clear(); _total = 0; }
		}
	}
}
