/*
 * Builds the app's main Avalonia window: a menu bar above a body that shows either an activation
 * view or the main layout of toolbar, trial banner, sidebar and a detail area. Most actions are
 * UiCommand objects made through Command, which records them so Refresh can re-evaluate their
 * enabled state, and the same command often backs a menu item, a key binding and a toolbar button.
 * Change events from the viewer state, the library, the app model and the license manager all go
 * to ScheduleRefresh, which merges them into one posted Refresh. Refresh syncs check marks, toggle
 * buttons, the license menu header and the title, and swaps the detail content. File pickers, drag
 * and drop and the recent menu pass local paths to the model's Open, and export and window sizing
 * go through the model and shared settings.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace DICOMView;

/// <summary>
/// The main document window: menu bar, image viewer, tag browser and sidebar.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Shared app model; Viewer and Library below are read through it on every access.
    /// </summary>
    private readonly AppModel _model;
    /// <summary>
    /// Commands created through Command; Refresh calls Refresh on each so their enabled state
    /// follows the model. Commands built with new UiCommand directly, such as tool, preset and
    /// recent entries, are not in this list.
    /// </summary>
    private readonly List<UiCommand> _commands = new();
    /// <summary>
    /// Checkable menu items with a getter for their state; Refresh writes IsChecked from the
    /// getter, so the check mark shows the model's value rather than the last click.
    /// </summary>
    private readonly List<(MenuItem Item, Func<bool> IsChecked)> _checks = new();
    /// <summary>
    /// Toolbar toggle buttons made by Toggle, paired with the getter Refresh uses to set IsChecked.
    /// </summary>
    private readonly List<(ToggleButton Button, Func<bool> IsChecked)> _toggles = new();
    /// <summary>
    /// One button per tool; Refresh checks only the button whose key equals Viewer.Tool, so the set
    /// behaves like radio buttons.
    /// </summary>
    private readonly Dictionary<Tool, ToggleButton> _toolButtons = new();
    private readonly DockPanel _root = new();
    /// <summary>
    /// Holds the activation view or _main; BuildBody swaps its content.
    /// </summary>
    private readonly ContentControl _body = new();
    /// <summary>
    /// Main layout, built once on first use and reused whenever the license allows use again.
    /// </summary>
    private Control? _main;
    /// <summary>
    /// Third column of _split; UpdateDetail sets it to the viewer, the viewer-plus-tags grid or the
    /// empty state.
    /// </summary>
    private readonly ContentControl _detail = new();
    /// <summary>
    /// The three detail views are created lazily and then kept, so each survives being detached and
    /// attached again.
    /// </summary>
    private ViewerView? _viewerView;
    private EmptyStateView? _emptyView;
    private TagBrowserView? _tagView;
    private readonly Grid _split;
    private readonly Border _dropHighlight;
    /// <summary>
    /// True while a Refresh is posted but has not run; ScheduleRefresh uses it to post at most one.
    /// </summary>
    private bool _refreshPending;
    /// <summary>
    /// True while _body shows the main layout; BuildBody uses it to skip re-attaching, and Refresh
    /// updates the detail area only while it is set.
    /// </summary>
    private bool _showingMain;

    private readonly UiCommand _open;
    private readonly UiCommand _openFolder;
    private readonly UiCommand _closeAll;
    private readonly UiCommand _exportImage;
    private readonly UiCommand _exportSeries;
    private readonly UiCommand _copyImage;
    private readonly UiCommand _quit;
    private readonly UiCommand _invert;
    private readonly UiCommand _rotateLeft;
    private readonly UiCommand _rotateRight;
    private readonly UiCommand _flipH;
    private readonly UiCommand _flipV;
    private readonly UiCommand _zoomIn;
    private readonly UiCommand _zoomOut;
    private readonly UiCommand _fit;
    private readonly UiCommand _actualSize;
    private readonly UiCommand _resetWindow;
    private readonly UiCommand _resetView;
    private readonly UiCommand _deleteMeasurements;
    private readonly UiCommand _deleteAllMeasurements;
    private readonly UiCommand _prevImage;
    private readonly UiCommand _nextImage;
    private readonly UiCommand _firstImage;
    private readonly UiCommand _lastImage;
    private readonly UiCommand _play;
    private readonly UiCommand _prevSeries;
    private readonly UiCommand _nextSeries;
    private readonly UiCommand _toggleOverlay;
    private readonly UiCommand _toggleHidePatient;
    private readonly UiCommand _toggleTags;
    private readonly UiCommand _toggleSmoothing;
    private readonly UiCommand _fullScreen;
    private readonly UiCommand _license;
    private readonly UiCommand _about;
    private readonly UiCommand _website;
    private readonly UiCommand _support;
    private readonly UiCommand _agreement;
    /// <summary>
    /// The license entry of the Help menu, picked by index in BuildMenu; Refresh rewrites its
    /// header.
    /// </summary>
    private MenuItem? _licenseMenuItem;

    private ViewerState Viewer => _model.Viewer;
    private Library Library => _model.Library;
    private LicenseManager Licenses => LicenseManager.Shared;

    /// <summary>
    /// Order matters: the commands must exist before BuildRoot and BuildBody, since the menu and
    /// toolbar bind them, and Refresh runs last to set the first enabled and checked states.
    /// </summary>
    public MainWindow()
    {
        _model = AppModel.Shared;
        Title = EditionInfo.AppName;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://DICOMView/Assets/DICOMView.ico")));
        MinWidth = 900;
        MinHeight = 600;
        var settings = Settings.Shared;
        // Saved sizes below the minimums are raised to them; a saved width of 0 gives 900.
        Width = Math.Max(settings.WindowWidth, MinWidth);
        Height = Math.Max(settings.WindowHeight, MinHeight);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (settings.WindowMaximized)
            WindowState = WindowState.Maximized;

        // The picker runs as a discarded task so the command returns at once; the await continues
        // on the UI thread.
        _open = Command(() => _ = ShowOpenFiles(), CanUse);
        _openFolder = Command(() => _ = ShowOpenFolder(), CanUse);
        _closeAll = Command(_model.ClearAll, () => !Library.IsEmpty);
        _exportImage = Command(() => _ = ExportImage(), HasImage);
        _exportSeries = Command(() => _ = ExportSeries(), HasImage);
        _copyImage = Command(() =>
        {
            // CopyImage reports failure by returning false, which only beeps.
            if (!_model.CopyImage())
                Beep();
        }, HasImage);
        _quit = Command(Close);
        _invert = Command(() => Viewer.Invert = !Viewer.Invert, HasImage);
        _rotateLeft = Command(() => Viewer.Rotate(false), HasImage);
        _rotateRight = Command(() => Viewer.Rotate(true), HasImage);
        _flipH = Command(() => Viewer.FlipH = !Viewer.FlipH, HasImage);
        _flipV = Command(() => Viewer.FlipV = !Viewer.FlipV, HasImage);
        // Each step scales by 1.25: zoom 1.0 becomes 1.25, then 1.5625; Zoom Out divides by the
        // same factor, so one step in and one out return to the start, up to rounding.
        _zoomIn = Command(() => Viewer.SetZoom(Viewer.Zoom * 1.25), HasImage);
        _zoomOut = Command(() => Viewer.SetZoom(Viewer.Zoom / 1.25), HasImage);
        // Fit sets Zoom back to 1 and clears Pan, while Actual Size is computed by the canvas.
        _fit = Command(() =>
        {
            Viewer.Zoom = 1;
            Viewer.Pan = default;
        }, HasImage);
        _actualSize = Command(() => _viewerView?.Canvas.ZoomToActualSize(), HasImage);
        _resetWindow = Command(Viewer.ResetWindow, HasImage);
        // Reset View restores both the geometry and the window/level; Reset Window/Level restores
        // only the latter.
        _resetView = Command(() =>
        {
            Viewer.ResetView();
            Viewer.ResetWindow();
        }, HasImage);
        // Current-image deletion is enabled only when that image has measurements; the second
        // command checks measurements anywhere.
        _deleteMeasurements = Command(() => Viewer.ClearMeasurements(false),
            () => Viewer.CurrentMeasurements.Count > 0);
        _deleteAllMeasurements = Command(() => Viewer.ClearMeasurements(true),
            () => Viewer.HasMeasurements);
        // Frame navigation and playback need more than one frame and do not check the license.
        _prevImage = Command(() => Viewer.Step(-1, false), MultiFrame);
        _nextImage = Command(() => Viewer.Step(1, false), MultiFrame);
        _firstImage = Command(Viewer.GoToFirst, MultiFrame);
        _lastImage = Command(Viewer.GoToLast, MultiFrame);
        _play = Command(() => Viewer.IsPlaying = !Viewer.IsPlaying, MultiFrame);
        _prevSeries = Command(() => _model.SelectAdjacentSeries(-1), () => !Library.IsEmpty);
        _nextSeries = Command(() => _model.SelectAdjacentSeries(1), () => !Library.IsEmpty);
        _toggleOverlay = Command(() => Viewer.ShowOverlay = !Viewer.ShowOverlay);
        _toggleHidePatient = Command(() => Viewer.HidePatientInfo = !Viewer.HidePatientInfo);
        _toggleTags = Command(() => Viewer.ShowTags = !Viewer.ShowTags);
        _toggleSmoothing = Command(() => Viewer.Smoothing = !Viewer.Smoothing);
        _fullScreen = Command(ToggleFullScreen);
        _license = Command(() =>
        {
            // The students edition opens the purchase page instead of the license dialog.
            if (EditionInfo.IsStudents)
            {
                Platform.OpenUrl(Product.PurchaseUrl);
                return;
            }
            _ = new LicenseWindow().ShowDialog(this);
        }, CanUse);
        _about = Command(() => _ = new AboutWindow().ShowDialog(this));
        _website = Command(() => Platform.OpenUrl("https://software.sydevio.example/dicom-view/"));
        _support = Command(() => Platform.OpenUrl("mailto:info@sydevio.example?subject=DICOM%20View"));
        _agreement = Command(LicenseUi.OpenLicenseAgreement);

        // Sidebar column of 270 px, an auto-width column for the splitter, and the detail column
        // taking the rest.
        _split = new Grid
        {
            ColumnDefinitions = new("270,Auto,*"),
        };
        _dropHighlight = new Border
        {
            BorderThickness = new(3), CornerRadius = new(8), Margin = new(4),
            IsHitTestVisible = false, IsVisible = false,
        };
        // The border takes the system accent color as a brush; a resource value that is not a
        // Color yields null, so no border is drawn.
        _dropHighlight.Bind(Border.BorderBrushProperty,
            _dropHighlight.GetResourceObservable("SystemAccentColor", c => c is Color cl ? new SolidColorBrush(cl) : null));
        // The highlight is the later child of the Panel, so it draws over the whole window;
        // IsHitTestVisible false keeps it from taking pointer or drag input.
        Content = new Panel { Children = { _root, _dropHighlight } };

        DragDrop.SetAllowDrop(this, true);
        // Listening in the tunnel phase too makes the window's handlers run before any child's,
        // and since they set Handled, a drop is taken by the window wherever it lands.
        AddHandler(DragDrop.DragEnterEvent, OnDragOver, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => _dropHighlight.IsVisible = false,
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);

        // One handler serves all three sources, so a burst of changes across them still yields one
        // Refresh.
        PropertyChangedEventHandler changed = (_, _) => ScheduleRefresh();
        Viewer.PropertyChanged += changed;
        Library.PropertyChanged += changed;
        _model.PropertyChanged += changed;
        // Every license change refreshes, but only a change in CanUseApp or State can switch the
        // body between the activation view and the main layout.
        Licenses.PropertyChanged += (_, e) =>
        {
            ScheduleRefresh();
            if (e.PropertyName == nameof(LicenseManager.CanUseApp) ||
                e.PropertyName == nameof(LicenseManager.State))
                BuildBody();
        };
        Viewer.MeasurementsChanged += ScheduleRefresh;
        // The error message is read from the library when the dialog task runs, not passed with
        // the event.
        Library.ErrorOccurred += () => _ = ShowLibraryError();

        BuildRoot();
        BuildBody();

        Refresh();

        // Each activation asks the license manager to refresh; any change comes back through its
        // PropertyChanged handler above.
        Activated += (_, _) => Licenses.Refresh();
        Closing += (_, _) => SaveWindowState();
    }

    // MARK: Chrome

    private void BuildRoot()
    {
        var menu = BuildMenu();
        // The menu docks to the top and the body, added last, fills the rest of the DockPanel.
        DockPanel.SetDock(menu, Dock.Top);
        _root.Children.Add(menu);
        _root.Children.Add(_body);
    }

    /// Shows either the license screen or the main viewer, depending on whether the app may be used.
    private void BuildBody()
    {
        // Returning early while already showing the main layout avoids re-attaching _main on every
        // license event; the activation view, by contrast, is created anew each time.
        if (Licenses.CanUseApp)
        {
            if (_showingMain)
                return;

            _showingMain = true;
            _main ??= BuildMain();
            _body.Content = _main;
        }
        else
        {
            _showingMain = false;
            _body.Content = new ActivationView();
        }
    }

    private Control BuildMain()
    {
        var toolbar = BuildToolbar();

        // The banner's action runs the same command as the Help menu's license entry.
        var banner = new TrialBanner(() => _license.Execute(null));

        var sidebarPane = new Border { Child = new SidebarView(_model) };
        sidebarPane.Bind(Border.BackgroundProperty,
            sidebarPane.GetResourceObservable("SystemControlBackgroundChromeMediumLowBrush"));
        Grid.SetColumn(sidebarPane, 0);
        var splitter = new GridSplitter { Width = 4, ResizeDirection = GridResizeDirection.Columns, Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(_detail, 2);
        _split.Children.Add(sidebarPane);
        _split.Children.Add(splitter);
        _split.Children.Add(_detail);
        // Sets the first detail content; later changes come from Refresh.
        UpdateDetail();

        var content = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(banner, Dock.Top);
        content.Children.Add(toolbar);
        content.Children.Add(banner);
        content.Children.Add(_split);
        return content;
    }

    /// Shows the viewer, the tag browser beside it, or the empty state.
    private void UpdateDetail()
    {
        // Null Series means nothing is loaded, which selects the empty state.
        if (Viewer.Series != null)
        {
            _viewerView ??= new ViewerView(Viewer);
            if (Viewer.ShowTags)
            {
                _tagView ??= new TagBrowserView(Viewer);
                // The "tags" Tag marks the side-by-side grid, so it is built only when switching
                // into that layout, not on each Refresh.
                if (_detail.Content is not Grid { Tag: "tags" })
                {
                    // An Avalonia control can have only one parent, so both views are first taken
                    // from wherever they sit before being added to the new grid.
                    Detach(_viewerView);
                    Detach(_tagView);
                    var tileSplitter = new GridSplitter { Width = 4, ResizeDirection = GridResizeDirection.Columns };
                    var grid = new Grid
                    {
                        Tag = "tags",
                        ColumnDefinitions = new("*,Auto,380"),
                    };
                    Grid.SetColumn(tileSplitter, 1);
                    Grid.SetColumn(_tagView, 2);
                    _viewerView.MinWidth = 400;
                    grid.Children.Add(_viewerView);
                    grid.Children.Add(tileSplitter);
                    grid.Children.Add(_tagView);
                    _detail.Content = grid;
                }
            }
            else if (_detail.Content != _viewerView)
            {
                Detach(_viewerView);
                _detail.Content = _viewerView;
            }
        }
        else
        {
            // The empty view gets the open-files and open-folder actions as callbacks.
            _emptyView ??= new EmptyStateView(_model, () => _ = ShowOpenFiles(), () => _ = ShowOpenFolder());
            if (_detail.Content != _emptyView)
                _detail.Content = _emptyView;
        }
    }

    /// <summary>
    /// Removes a control from a Panel or ContentControl parent; any other parent, or none, is left
    /// unchanged.
    /// </summary>
    private static void Detach(Control c)
    {
        switch (c.Parent)
        {
            case Panel panel: panel.Children.Remove(c); break;
            case ContentControl cc: cc.Content = null; break;
        }
    }

    // MARK: Toolbar

    private Control BuildToolbar()
    {
        // A horizontal row that the border at the end underlines.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(6, 4), Spacing = 2 };

        var openButton = new Button
        {
            Classes = { "toolbar" },
            Content = Ui.Row(6, Ui.Icon("IconOpen", 18), new TextBlock
            {
                Text = L.T("Open"),
                VerticalAlignment = VerticalAlignment.Center,
            }),
            Command = _open,
        };
        bar.Children.Add(Ui.Tip(openButton, L.T("Open DICOM files (Ctrl+O)")));
        bar.Children.Add(Separator());

        // Tools
        foreach (var tool in ToolInfo.All)
        {
            var button = new ToggleButton
            {
                Classes = { "toolbar" },
                Content = Ui.Icon(ToolInfo.IconKey(tool), 18),
            };
            // The shortcut in the tip is the tool's enum value plus one, so value 0 shows Ctrl+1,
            // matching the Ctrl+D1 gesture the Image menu binds.
            Ui.Tip(button, $"{ToolInfo.Title(tool)} (Ctrl+{(int)tool + 1})");
            // A ToggleButton flips its own check on click, so clicking the checked tool would
            // uncheck it; calling Refresh at once re-checks only the button for Viewer.Tool.
            button.Click += (_, _) =>
            {
                Viewer.Tool = tool;
                Refresh();
            };
            _toolButtons[tool] = button;
            bar.Children.Add(button);
        }
        bar.Children.Add(Separator());

        // Window/level presets
        var presets = new DropDownButton
        {
            Classes = { "toolbar" },
            Content = Ui.Icon("IconPresets", 18),
        };
        var flyout = new MenuFlyout();
        // The presenter, made on the first open, keeps the list that Items holds then, and an
        // empty Items makes its list only when first changed; Clear makes it now, so the entries
        // added in Opening go into the list the presenter shows.
        flyout.Items.Clear();
        // Rebuilding on every open lets the entries follow the current image's stored windows,
        // modality and render state.
        flyout.Opening += (_, _) =>
        {
            flyout.Items.Clear();
            foreach (var item in WindowPresetItems())
                flyout.Items.Add(item);
        };
        presets.Flyout = flyout;
        bar.Children.Add(Ui.Tip(presets, L.T("Window/level presets")));

        bar.Children.Add(Toggle("IconInvert", L.T("Invert (Ctrl+I)"),
            () => Viewer.Invert, _invert));

        // Rotate & flip
        var rotateButton = new SplitButton
        {
            Classes = { "toolbar" },
            Content = Ui.Icon("IconRotate", 18),
            Command = _rotateRight,
        };
        var rotateMenu = new MenuFlyout();
        rotateMenu.Items.Add(new MenuItem { Header = L.T("Rotate Left"), Command = _rotateLeft });
        rotateMenu.Items.Add(new MenuItem { Header = L.T("Rotate Right"), Command = _rotateRight });
        rotateMenu.Items.Add(new Separator());
        rotateMenu.Items.Add(new MenuItem { Header = L.T("Flip Horizontal"), Command = _flipH });
        rotateMenu.Items.Add(new MenuItem { Header = L.T("Flip Vertical"), Command = _flipV });
        rotateButton.Flyout = rotateMenu;
        bar.Children.Add(Ui.Tip(rotateButton, L.T("Rotate / flip")));

        var reset = new Button
        {
            Classes = { "toolbar" },
            Content = Ui.Icon("IconReset", 18),
            Command = _resetView,
        };
        bar.Children.Add(Ui.Tip(reset, L.T("Reset view and window (Ctrl+0)")));
        bar.Children.Add(Separator());

        bar.Children.Add(Toggle("IconOverlay", L.T("Show image information"),
            () => Viewer.ShowOverlay, _toggleOverlay));
        bar.Children.Add(Toggle("IconTags", L.T("Show DICOM tags"),
            () => Viewer.ShowTags, _toggleTags));

        // Only the bottom edge is drawn, as a line between the toolbar and the content.
        var border = new Border
        {
            BorderThickness = new(0, 0, 0, 1),
            Child = bar,
        };
        border.Bind(Border.BorderBrushProperty,
            border.GetResourceObservable("SystemControlForegroundBaseLowBrush"));
        return border;
    }

    /// <summary>
    /// Builds a toolbar toggle whose click runs the command and then Refresh, which overwrites the
    /// button's self-toggled state with the getter's value; the pair is kept in _toggles for later
    /// refreshes.
    /// </summary>
    private ToggleButton Toggle(string icon, string tip, Func<bool> isChecked, UiCommand command)
    {
        var button = new ToggleButton
        {
            Classes = { "toolbar" },
            Content = Ui.Icon(icon, 18),
        };
        button.Click += (_, _) =>
        {
            command.Execute(null);
            Refresh();
        };
        _toggles.Add((button, isChecked));
        return Ui.Tip(button, tip);
    }

    /// <summary>
    /// A 1 px vertical divider in mid-gray at alpha 60 of 255.
    /// </summary>
    private static Control Separator()
        => new Rectangle
        {
            Width = 1,
            Height = 22,
            Margin = new(6, 0),
            Fill = new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)),
        };

    /// <summary>The window/level entries shown by the Window Presets menu and flyout.</summary>
    private List<object> WindowPresetItems()
    {
        var items = new List<object>();
        // Stored windows come first, under a disabled "From image" heading.
        var stored = Viewer.StoredWindows;
        if (stored.Count > 0)
        {
            items.Add(new MenuItem { Header = L.T("From image"), IsEnabled = false });
            for (var i = 0; i < stored.Count; i++)
            {
                var w = stored[i];
                // An unnamed stored window is numbered from 1, so the third unnamed entry reads
                // "Preset 3".
                var name = w.Name ?? $"{L.T("Preset")} {i + 1}";
                items.Add(new MenuItem
                {
                    Header = $"{name}  (W {(int)w.Width} L {(int)w.Center})",
                    Command = new UiCommand(() => Viewer.Apply(w)),
                });
            }
            items.Add(new Separator());
        }
        // The CT presets list is offered only when the viewer reports a CT image.
        if (Viewer.IsCT)
        {
            items.Add(new MenuItem { Header = L.T("CT"), IsEnabled = false });
            foreach (var p in WindowPreset.Ct)
                items.Add(new MenuItem
                {
                    Header = $"{p.Name}  (W {(int)p.Width} L {(int)p.Center})",
                    Command = new UiCommand(() => Viewer.Apply(p)),
                });
            items.Add(new Separator());
        }
        // Full Range is added only when the viewer supplies such a window and the image is not
        // color.
        if (Viewer.FullRangeWindow is { } full && !Viewer.IsColor)
            items.Add(new MenuItem { Header = L.T("Full Range"), Command = new UiCommand(() => Viewer.Apply(full)) });
        items.Add(new MenuItem { Header = L.T("Default"), Command = new UiCommand(Viewer.ResetWindow) });

        // Entries with a command are disabled while nothing is rendered; headings have no command
        // and stay disabled either way, and separators are skipped.
        var enabled = Viewer.Rendered != null;
        foreach (var item in items)
            if (item is MenuItem m && m.Command != null)
                m.IsEnabled = enabled;
        return items;
    }

    // MARK: Menu

    private Menu BuildMenu()
    {
        // File
        var recent = new MenuItem { Header = L.T("Open Recent") };
        // A placeholder entry, replaced on every open by RebuildRecentMenu.
        recent.Items.Add(new MenuItem { Header = L.T("(none)"), IsEnabled = false });
        recent.SubmenuOpened += (_, _) => RebuildRecentMenu(recent);

        var file = Menu(L.T("_File"),
            Item(L.T("Open Files…"), _open, "Ctrl+O"),
            Item(L.T("Open Folder…"), _openFolder, "Ctrl+Shift+O"),
            recent,
            new Separator(),
            Item(L.T("Close All Studies"), _closeAll, "Ctrl+Shift+W"),
            new Separator(),
            Item(L.T("Export Image…"), _exportImage, "Ctrl+E"),
            Item(L.T("Export Series as PNG…"), _exportSeries, "Ctrl+Shift+E"),
            new Separator(),
            Item(L.T("Exit"), _quit));
        // The list is rebuilt both when the File menu opens and when the submenu opens, so it
        // reflects the current recent paths either way.
        file.SubmenuOpened += (_, _) => RebuildRecentMenu(recent);

        var edit = Menu(L.T("_Edit"),
            Item(L.T("Copy Image"), _copyImage, "Ctrl+Shift+C"));

        var view = Menu(L.T("_View"),
            Check(L.T("Show Image Information"), _toggleOverlay, () => Viewer.ShowOverlay, "Ctrl+Alt+T"),
            Check(L.T("Hide Patient Data"), _toggleHidePatient, () => Viewer.HidePatientInfo, "Ctrl+Shift+H"),
            Check(L.T("Show DICOM Tags"), _toggleTags, () => Viewer.ShowTags, "Ctrl+Alt+I"),
            Check(L.T("Smooth Image"), _toggleSmoothing, () => Viewer.Smoothing),
            new Separator(),
            Item(L.T("Full Screen"), _fullScreen, "F11"));

        // Image
        var image = new MenuItem { Header = L.T("_Image") };
        // Tool entries use their own UiCommand, outside _commands; the gesture is Ctrl+D plus the
        // enum value plus one.
        foreach (var tool in ToolInfo.All)
            image.Items.Add(Check(ToolInfo.Title(tool), new UiCommand(() => Viewer.Tool = tool),
                () => Viewer.Tool == tool, $"Ctrl+D{(int)tool + 1}"));
        var windowMenu = new MenuItem { Header = L.T("Window Presets") };
        // A placeholder that the SubmenuOpened handler replaces with WindowPresetItems.
        windowMenu.Items.Add(new MenuItem { Header = L.T("Default") });
        windowMenu.SubmenuOpened += (_, _) =>
        {
            windowMenu.Items.Clear();
            foreach (var item in WindowPresetItems())
                windowMenu.Items.Add(item);
        };
        image.Items.Add(new Separator());
        image.Items.Add(windowMenu);
        image.Items.Add(Item(L.T("Reset Window/Level"), _resetWindow, "Ctrl+Alt+D0"));
        image.Items.Add(new Separator());
        image.Items.Add(Check(L.T("Invert"), _invert, () => Viewer.Invert, "Ctrl+I"));
        image.Items.Add(Item(L.T("Rotate Left"), _rotateLeft, "Ctrl+L"));
        image.Items.Add(Item(L.T("Rotate Right"), _rotateRight, "Ctrl+R"));
        image.Items.Add(Check(L.T("Flip Horizontal"), _flipH, () => Viewer.FlipH));
        image.Items.Add(Check(L.T("Flip Vertical"), _flipV, () => Viewer.FlipV));
        image.Items.Add(new Separator());
        image.Items.Add(Item(L.T("Zoom In"), _zoomIn, "Ctrl+OemPlus"));
        // Item binds only one gesture, so the numeric keypad plus and minus get extra bindings
        // here.
        KeyBindings.Add(new KeyBinding { Gesture = KeyGesture.Parse("Ctrl+Add"), Command = _zoomIn });
        image.Items.Add(Item(L.T("Zoom Out"), _zoomOut, "Ctrl+OemMinus"));
        KeyBindings.Add(new KeyBinding { Gesture = KeyGesture.Parse("Ctrl+Subtract"), Command = _zoomOut });
        image.Items.Add(Item(L.T("Fit to Window"), _fit, "Ctrl+D9"));
        image.Items.Add(Item(L.T("Actual Size (1:1)"), _actualSize, "Ctrl+Alt+D1"));
        image.Items.Add(new Separator());
        image.Items.Add(Item(L.T("Reset View"), _resetView, "Ctrl+D0"));
        image.Items.Add(new Separator());
        image.Items.Add(Item(L.T("Delete Measurements on This Image"), _deleteMeasurements));
        image.Items.Add(Item(L.T("Delete All Measurements"), _deleteAllMeasurements));

        // The arrow, Home and End labels are display text only; these items get no KeyBinding in
        // this window.
        var navigate = Menu(L.T("_Navigate"),
            WithGestureText(Item(L.T("Previous Image"), _prevImage), "←"),
            WithGestureText(Item(L.T("Next Image"), _nextImage), "→"),
            WithGestureText(Item(L.T("First Image"), _firstImage), L.T("Home")),
            WithGestureText(Item(L.T("Last Image"), _lastImage), L.T("End")),
            new Separator(),
            Item(L.T("Play / Pause"), _play, "Ctrl+Alt+P"),
            new Separator(),
            Item(L.T("Previous Series"), _prevSeries, "Ctrl+Up"),
            Item(L.T("Next Series"), _nextSeries, "Ctrl+Down"));

        var help = Menu(L.T("_Help"),
            Item(L.T("DICOM View Website"), _website),
            Item(EditionInfo.IsStudents ? L.T("Purchases and Licenses") : L.T("Purchases, Licenses and Support"),
                _support),
            Item(L.T("License Agreement"), _agreement),
            new Separator(),
            Item(L.T("Enter License…"), _license),
            new Separator(),
            Item(L.T("About DICOM View"), _about));
        // Counting from 0, the Help items are website, support, agreement, separator, then the
        // license entry at index 4; reordering the list changes which item this picks.
        _licenseMenuItem = (MenuItem)help.Items[4]!;

        return new Menu { Items = { file, edit, view, image, navigate, help } };
    }

    /// <summary>
    /// With a gesture, the item shows it and the window gets a matching KeyBinding, so the shortcut
    /// works while the menu is closed.
    /// </summary>
    private MenuItem Item(string header, UiCommand command, string? gesture = null)
    {
        var item = new MenuItem { Header = header, Command = command };
        if (gesture != null)
        {
            var keyGesture = KeyGesture.Parse(gesture);
            item.InputGesture = keyGesture;
            KeyBindings.Add(new KeyBinding { Gesture = keyGesture, Command = command });
        }
        return item;
    }

    /// <summary>
    /// A checkbox menu item whose check state Refresh sets from isChecked.
    /// </summary>
    private MenuItem Check(string header, UiCommand command, Func<bool> isChecked, string? gesture = null)
    {
        var item = Item(header, command, gesture);
        item.ToggleType = MenuItemToggleType.CheckBox;
        _checks.Add((item, isChecked));
        return item;
    }

    internal static MenuItem Menu(string header, params object[] items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var item in items)
            menu.Items.Add(item);
        return menu;
    }

    /// <summary>
    /// Puts the hint text, docked right and dimmed, beside the original header in a DockPanel; it
    /// expects a string header, since any other header gives an empty text.
    /// </summary>
    private static MenuItem WithGestureText(MenuItem item, string text)
    {
        var panel = new DockPanel { LastChildFill = true };
        panel.Children.Add(new TextBlock
        {
            Text = text,
            Opacity = 0.6,
            Margin = new(24, 0, 0, 0),
            [DockPanel.DockProperty] = Dock.Right,
        });
        panel.Children.Add(new TextBlock { Text = item.Header as string });
        item.Header = panel;
        return item;
    }

    private void RebuildRecentMenu(MenuItem recent)
    {
        recent.Items.Clear();
        var paths = RecentItems.Shared.Paths;
        foreach (var path in paths)
        {
            // A trailing separator is trimmed so a folder path yields its last name; on Unix "/"
            // trims to empty, GetFileName gives empty, and the full path "/" is shown instead.
            var name = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar));
            if (name.Length == 0)
                name = path;
            recent.Items.Add(new MenuItem
            {
                Header = name,
                Command = new UiCommand(
                    () => _model.Open(new[] { path }),
                    () => Licenses.CanUseApp),
                [ToolTip.TipProperty] = path,
            });
        }
        if (paths.Count > 0)
        {
            recent.Items.Add(new Separator());
            recent.Items.Add(new MenuItem
            {
                Header = L.T("Clear Menu"),
                Command = new UiCommand(RecentItems.Shared.Clear),
            });
        }
        else
        {
            recent.Items.Add(new MenuItem
            {
                Header = L.T("(none)"),
                IsEnabled = false,
            });
        }
    }

    // MARK: Refresh

    private void ScheduleRefresh()
    {
        // Many changes in one burst post only one Refresh, which runs at Background priority after
        // pending input and rendering work.
        if (_refreshPending)
            return;

        _refreshPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before Refresh runs, so changes raised during it post a new
            // Refresh.
            _refreshPending = false;
            Refresh();
        }, DispatcherPriority.Background);
    }

    /// Updates checked / enabled states, tool buttons, the license entry and the title.
    private void Refresh()
    {
        foreach (var c in _commands)
            c.Refresh();
        foreach (var (item, check) in _checks)
            item.IsChecked = check();
        foreach (var (button, check) in _toggles)
            button.IsChecked = check();
        foreach (var (tool, button) in _toolButtons)
            button.IsChecked = Viewer.Tool == tool;
        if (_licenseMenuItem != null)
            _licenseMenuItem.Header = EditionInfo.IsStudents ? L.T("Teachers Edition…")
                : Licenses.License == null ? L.T("Enter License…") : L.T("License…");

        var series = Viewer.Series;
        // The title shows the series title before the app name while a series is loaded.
        Title = series != null ? $"{series.Title} – {EditionInfo.AppName}" : EditionInfo.AppName;

        // Without the main layout shown, UpdateDetail is skipped, so no detail views are created
        // then.
        if (_showingMain)
            UpdateDetail();
    }

    // MARK: File dialogs

    private async Task ShowOpenFiles()
    {
        var provider = StorageProvider;
        // "All files" is the first filter, so files without a DICOM extension are listed by
        // default.
        var options = new FilePickerOpenOptions
        {
            Title = L.T("Choose DICOM files (or ZIP archives). To open a CD/DVD or a whole folder use Open Folder."),
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(L.T("All files")) { Patterns = new[] { "*" } },
                new FilePickerFileType(L.T("DICOM files"))
                    { Patterns = new[] { "*.dcm", "*.dicom", "*.dic", "*.ima" } },
                new FilePickerFileType(L.T("ZIP archives")) { Patterns = new[] { "*.zip" } },
            },
        };
        var files = await provider.OpenFilePickerAsync(options);
        // Items without a local path give null and are dropped by OfType; cancelling gives an
        // empty list, so nothing opens.
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0)
            _model.Open(paths);
    }

    private async Task ShowOpenFolder()
    {
        var provider = StorageProvider;
        var options = new FolderPickerOpenOptions
        {
            Title = L.T("Choose a folder with DICOM images (for example a CD/DVD or a DICOMDIR folder)."),
            AllowMultiple = true,
        };
        var folders = await provider.OpenFolderPickerAsync(options);
        var paths = folders.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0)
            _model.Open(paths);
    }

    // MARK: Drag and drop

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Drops are accepted only while the app may be used and the data holds files; the
        // highlight shows exactly when the drop would be accepted.
        var ok = Licenses.CanUseApp && e.Data.Contains(DataFormats.Files);
        e.DragEffects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        _dropHighlight.IsVisible = ok;
        e.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        _dropHighlight.IsVisible = false;
        // Data without files yields null from GetFiles, which becomes an empty list.
        var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList() ?? new();
        if (paths.Count > 0)
            _model.Open(paths);
        e.Handled = true;
    }

    private async Task ShowLibraryError()
    {
        // The message is cleared before the dialog, so each error is shown once and a later call
        // with no new error shows nothing.
        var message = Library.LastErrorMessage;
        Library.LastErrorMessage = null;
        if (message != null)
            await Dialogs.Message(this, L.T("Unable to open"), message);
    }

    // MARK: Export

    private async Task ExportImage()
    {
        var provider = StorageProvider;
        // The suggested name ends with the 1-based frame number: FrameIndex 0 gives "<base> 1".
        var options = new FilePickerSaveOptions
        {
            Title = L.T("Export Image"),
            SuggestedFileName = $"{_model.ExportBaseName} {Viewer.FrameIndex + 1}",
            DefaultExtension = "png",
            ShowOverwritePrompt = true,
            FileTypeChoices = new[]
            {
                new FilePickerFileType("PNG") { Patterns = new[] { "*.png" } },
                new FilePickerFileType("JPEG") { Patterns = new[] { "*.jpg", "*.jpeg" } },
                new FilePickerFileType("TIFF") { Patterns = new[] { "*.tif", "*.tiff" } },
            },
        };
        var file = await provider.SaveFilePickerAsync(options);
        var path = file?.TryGetLocalPath();
        if (path == null)
            return;

        // A name typed without an extension gets ".png", the default type.
        if (System.IO.Path.GetExtension(path).Length == 0)
            path += ".png";
        if (!_model.ExportImage(path))
            await Dialogs.Message(this, L.T("Export Image"), L.T("Unable to save the image."));
    }

    private async Task ExportSeries()
    {
        var provider = StorageProvider;
        var options = new FolderPickerOpenOptions
        {
            Title = L.T("Choose a folder for the PNG images of this series."),
            AllowMultiple = false,
        };
        var folders = await provider.OpenFolderPickerAsync(options);
        // Cancelling or choosing a folder without a local path does nothing; the message appears
        // only when the model reports failure.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path && !await _model.ExportSeries(path))
            await Dialogs.Message(this, L.T("Export Series as PNG…"), L.T("Unable to save the image."));
    }

    private static void Beep()
    {
        // Console.Beep is supported only on Windows, so other systems stay silent.
        if (OperatingSystem.IsWindows())
            Console.Beep();
    }

    private void SaveWindowState()
    {
        var settings = Settings.Shared;
        settings.WindowMaximized = WindowState == WindowState.Maximized;
        // Size is stored only in the Normal state, so a maximized, full-screen or minimized size
        // never replaces the restored size; the maximized flag is stored every time.
        if (WindowState == WindowState.Normal)
        {
            settings.WindowWidth = Bounds.Width;
            settings.WindowHeight = Bounds.Height;
        }
        settings.Save();
    }

    private void ToggleFullScreen()
    {
        // Leaving full screen always returns to Normal, even if the window was maximized before.
        WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
    }

    // MARK: Commands

    private UiCommand Command(Action execute, Func<bool>? canExecute = null)
    {
        var command = new UiCommand(execute, canExecute);
        _commands.Add(command);
        return command;
    }

    /// <summary>
    /// Image commands need both a usable license and a rendered image.
    /// </summary>
    private bool HasImage() => Licenses.CanUseApp && Viewer.Rendered != null;
    private bool CanUse() => Licenses.CanUseApp;
    private bool MultiFrame() => Viewer.FrameCount > 1;
}
