/*
 * Shows the start screen when nothing is open: a centred column with an icon, a title, a hint, two
 * open buttons, a recent-items list, an optional edition note and a disclaimer. A loading card
 * sits in the same panel on top of that column. The view subscribes to the shared recent-items
 * collection and to the library's property changes. It rebuilds the recent list or toggles the
 * loading card whenever either one changes. Clicking a recent entry passes its single path to the
 * model's Open.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;

namespace DICOMView;

/// <summary>
/// The "no document open" state: an icon, a call to action and the
/// recently opened items.
/// </summary>
internal sealed class EmptyStateView : Panel
{
    /// <summary>
    /// Holds a "Recent" header and up to five links. UpdateRecent rebuilds it from scratch each
    /// time.
    /// </summary>
    private readonly StackPanel _recent;
    private readonly AppModel _model;
    /// <summary>
    /// This card is added after the column, so it draws above it. Its visibility follows
    /// Library.IsLoading.
    /// </summary>
    private readonly Border _loading;
    private readonly TextBlock _loadingText;

    public EmptyStateView(AppModel model, Action openFiles, Action openFolder)
    {
        _model = model;

        var icon = Ui.Icon("IconImages", 64);
        icon.Opacity = 0.5;

        var openFilesButton = Ui.Button(L.T("Open Files…"), openFiles, primary: true);
        openFilesButton.MinWidth = 140;
        var openFolderButton = Ui.Button(L.T("Open Folder…"), openFolder);
        openFolderButton.MinWidth = 140;
        var actions = Ui.Row(10, openFilesButton, openFolderButton);
        actions.HorizontalAlignment = HorizontalAlignment.Center;

        _recent = new StackPanel { Spacing = 2 };
        _recent.HorizontalAlignment = HorizontalAlignment.Center;
        _recent.Margin = new Thickness(0, 8, 0, 0);

        var column = new StackPanel
        {
            Spacing = 16,
            Margin = new Thickness(40),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                icon,
                new TextBlock
                {
                    Text = L.T("Open DICOM images"),
                    FontSize = 20,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    Text = L.T("Drag files, folders or a CD/DVD here, or choose Open."),
                    Opacity = 0.7,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                },
                actions,
                _recent,
                // Note shown only in the Students edition (empty border otherwise).
                EditionInfo.IsStudents ? new StudentsEditionNote { Margin = new Thickness(0, 8, 0, 0) } : (Control)new Border(),
                new Border { Height = 20 },
                new TextBlock
                {
                    Text = L.T("DICOM View is not a medical device and must not be used for diagnosis."),
                    FontSize = 11,
                    Opacity = 0.65,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };
        // Panel stacks its children in the same area, so the order of Add decides what is drawn on
        // top.
        Children.Add(column);

        // Loading overlay shown while the library is loading.
        _loadingText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        var loadingCard = new StackPanel
        {
            Spacing = 10,
            Width = 260,
            Children =
            {
                new ProgressBar { IsIndeterminate = true },
                _loadingText,
            },
        };
        _loading = new Border
        {
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = loadingCard,
        };
        // Bound to the resource observable rather than read once, so the card's background follows
        // resource changes such as a theme switch.
        _loading.Bind(Border.BackgroundProperty,
            _loading.GetResourceObservable("SystemControlBackgroundChromeMediumBrush"));
        Children.Add(_loading);

        // Any change to the recent collection rebuilds the whole list. Any library property
        // change, whichever property it is, refreshes the loading card.
        RecentItems.Shared.Paths.CollectionChanged += (_, _) => UpdateRecent();
        model.Library.PropertyChanged += (_, _) => UpdateLoading();
        // The events only report later changes, so both views are filled once here.
        UpdateRecent();
        UpdateLoading();
    }

    private void UpdateLoading()
    {
        // Both values are re-read together, so the text is current whenever the card becomes
        // visible.
        _loading.IsVisible = _model.Library.IsLoading;
        _loadingText.Text = _model.Library.LoadingText;
    }

    private void UpdateRecent()
    {
        // Clearing first keeps repeated rebuilds from stacking duplicate links.
        _recent.Children.Clear();
        // Only the first five entries are shown, in collection order; for example, eight stored
        // paths yield five links.
        var paths = RecentItems.Shared.Paths.Take(5).ToList();
        // With no paths the panel stays empty, and no "Recent" header is shown.
        if (paths.Count == 0)
            return;
        _recent.Children.Add(new TextBlock
        {
            Text = L.T("Recent"),
            FontSize = 11,
            Opacity = 0.65,
        });
        foreach (var path in paths)
        {
            // The disk is checked when the list is built. A path that is no longer a directory
            // gets the document icon.
            var isFolder = Directory.Exists(path);
            // The trailing separator is trimmed so that a folder path ending in a separator still
            // yields its last segment instead of an empty name.
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            var link = new Avalonia.Controls.HyperlinkButton
            {
                Content = Ui.Row(6,
                    Ui.Icon(isFolder ? "IconFolder" : "IconDocument", 14),
                    new TextBlock { Text = name.Length > 0 ? name : path }),
                Padding = new Thickness(2),
            };
            // The label is only the last segment, so the tooltip carries the full path.
            ToolTip.SetTip(link, path);
            // foreach gives each iteration its own path variable, so each link opens its own
            // entry, wrapped in a one-element array.
            link.Click += (_, _) => _model.Open([path]);
            _recent.Children.Add(link);
        }
    }
}
