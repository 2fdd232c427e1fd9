/*
 * Shows the library as a list where studies are header rows and series are selectable rows, with
 * an indeterminate loading bar docked at the bottom and a "No studies" message over the list.
 * Picking a series writes its Id to the model's SelectedSeriesId. Changes to that property come
 * back through SyncSelection, which sets a flag so the list's own SelectionChanged does not echo
 * them. Library property changes drive UpdateState, and collection changes update both state and
 * selection. Toggling patient hiding rebuilds every row by resetting the items source.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace DICOMView;

/// <summary>
/// Library sidebar: studies and their series, with a bottom dock for library loading
/// and indexing progress.
/// </summary>
internal sealed class SidebarView : DockPanel
{
    private readonly AppModel _model;
    private readonly ListBox _list;
    private readonly TextBlock _empty;
    private readonly Border _loadingBar;
    private readonly TextBlock _loadingText;
    /// <summary>
    /// True only while SyncSelection writes SelectedItem, so the SelectionChanged handler ignores
    /// the selection this view set itself.
    /// </summary>
    private bool _updatingSelection;

    public SidebarView(AppModel model)
    {
        _model = model;
        var library = model.Library;

        // --- bottom dock: library loading / indexing progress ---
        _loadingText = Ui.Text("", 11, FontWeight.Normal, "secondary");
        _loadingBar = new Border
        {
            Padding = new Thickness(10, 8),
            Child = new StackPanel
            {
                Spacing = 6,
                Children = { new ProgressBar { IsIndeterminate = true, Height = 4, MinHeight = 4 }, _loadingText }
            }
        };
        // The loading bar is added before the list panel because DockPanel fills its last child
        // with the remaining space, and the list should get that space.
        DockPanel.SetDock(_loadingBar, Dock.Bottom);
        Children.Add(_loadingBar);

        // --- studies list with series ---
        _list = new ListBox
        {
            ItemsSource = library.SidebarItems,
            SelectionMode = SelectionMode.Single,
            Background = Brushes.Transparent
        };
        // The template is chosen by item type: studies get a header, series get a thumbnail row,
        // and anything else gets an empty TextBlock.
        _list.ItemTemplate = new FuncDataTemplate<object>((item, _) => item switch
        {
            Study s => StudyHeader(s),
            Series s2 => SeriesRow(s2),
            _ => new TextBlock()
        });
        // Set adds or removes the "header" class on every prepared container, so a reused
        // container loses the class when it later holds a series.
        _list.ContainerPrepared += (_, e) =>
            e.Container.Classes.Set("header", e.Container.DataContext is Study);
        _list.SelectionChanged += (_, _) =>
        {
            if (_updatingSelection) return;
            // Selecting anything but a series, such as a study header, is not kept: SyncSelection
            // puts the selection back on the model's current series, or clears it.
            if (_list.SelectedItem is Series s) _model.SelectedSeriesId = s.Id;
            else SyncSelection();
        };

        _empty = new TextBlock
        {
            Text = L.T("No studies"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6,
            IsHitTestVisible = false
        };

        // The empty message sits in the same Panel as the list, and clicks pass through it to the
        // list.
        Children.Add(new Panel { Children = { _list, _empty } });

        // No property-name filter is used, so any library property change re-evaluates all three
        // indicators.
        library.PropertyChanged += (_, _) => UpdateState();
        library.SidebarItems.CollectionChanged += OnItemsChanged;
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppModel.SelectedSeriesId)) SyncSelection();
        };
        model.Viewer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ViewerState.HidePatientInfo)) RefreshTemplates();
        };
        // Sets the initial visibility before any library event has fired.
        UpdateState();
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateState();
        SyncSelection();
    }

    private void UpdateState()
    {
        var library = _model.Library;
        // "No studies" shows only when the library is empty and not loading, so an empty library
        // that is still loading shows only the progress bar.
        _empty.IsVisible = library.IsEmpty && !library.IsLoading;
        _loadingBar.IsVisible = library.IsLoading;
        _loadingText.Text = library.LoadingText;
    }

    private void SyncSelection()
    {
        _updatingSelection = true;
        // Finds the first series whose Id equals SelectedSeriesId. If none matches, for example
        // because that series was removed, SelectedItem becomes null and the selection is cleared.
        _list.SelectedItem = _model.Library.SidebarItems
            .OfType<Series>().FirstOrDefault(s => s.Id == _model.SelectedSeriesId);
        if (_list.SelectedItem is { } selected)
            _list.ScrollIntoView(selected);
        // The flag is cleared only after ScrollIntoView, so any selection events raised while
        // scrolling are also ignored.
        _updatingSelection = false;
    }

    /// <summary>Forces an item-template refresh (patient-hiding toggled).</summary>
    private void RefreshTemplates()
    {
        // Clearing the source first makes the list build every container again, so StudyHeader
        // reads the new HidePatientInfo. Assigning the same collection again would not count as a
        // change.
        _list.ItemsSource = null;
        _list.ItemsSource = _model.Library.SidebarItems;
        // The list subscribes to the collection anew, so this view's handler is moved after it:
        // the list must drop the removed rows' selection before SyncSelection writes SelectedItem.
        _model.Library.SidebarItems.CollectionChanged -= OnItemsChanged;
        _model.Library.SidebarItems.CollectionChanged += OnItemsChanged;
        SyncSelection();
    }

    /// <summary>
    /// The header text is fixed when the row is built, so a change to HidePatientInfo appears only
    /// after RefreshTemplates. A hidden patient always reads "Patient", and an empty PatientName
    /// reads "Unnamed patient".
    /// </summary>
    private Control StudyHeader(Study study)
    {
        // Hide-patient redacts the display only.
        var name = _model.Viewer.HidePatientInfo
            ? L.T("Patient")
            : (study.PatientName.Length > 0 ? study.PatientName : L.T("Unnamed patient"));
        return new StackPanel
        {
            Spacing = 1,
            Children =
            {
                new TextBlock
                {
                    Text = name, FontWeight = FontWeight.SemiBold, FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis
                },
                new TextBlock
                {
                    Text = study.Subtitle, FontSize = 11, Opacity = 0.65,
                    TextWrapping = TextWrapping.Wrap, MaxLines = 2
                }
            }
        };
    }

    private static Control SeriesRow(Series series)
    {
        // Uniform stretch keeps the thumbnail's aspect ratio inside the 56×56 black box.
        var image = new Image { Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapInterpolationMode(image, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        var spinner = new ProgressBar { IsIndeterminate = true, Width = 30, MinWidth = 30, Height = 3, MinHeight = 3 };
        void SetImage()
        {
            image.Source = series.Thumbnail;
            // The spinner stays visible while Thumbnail is null and hides once a thumbnail
            // arrives.
            spinner.IsVisible = series.Thumbnail == null;
        }
        SetImage();

        var count = new TextBlock { Text = series.CountText, FontSize = 11, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center };
        // The handler captures this row's controls, so it is attached to the series only while
        // the row is shown; rows dropped by a template refresh are then let go.
        void OnSeriesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the thumbnail and the count text update live. Title and modality keep the
            // values they had when the row was built.
            if (e.PropertyName == nameof(Series.Thumbnail)) SetImage();
            if (e.PropertyName == nameof(Series.CountText)) count.Text = series.CountText;
        }

        var thumb = new Border
        {
            Width = 56, Height = 56, Background = Brushes.Black,
            CornerRadius = new CornerRadius(4), ClipToBounds = true,
            Child = new Panel { Children = { image, spinner } }
        };
        // A row shown again first catches up on what changed while it was away.
        thumb.AttachedToVisualTree += (_, _) =>
        {
            // Attaching refreshes the image and count straight away, because changes made while
            // the row was detached raised no handler call.
            series.PropertyChanged += OnSeriesChanged;
            SetImage();
            count.Text = series.CountText;
        };
        thumb.DetachedFromVisualTree += (_, _) => series.PropertyChanged -= OnSeriesChanged;
        // A translucent grey chip whose text is the series modality.
        var modalityChip = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128), 1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1),
            Child = new TextBlock { Text = series.Modality, FontSize = 10, FontWeight = FontWeight.SemiBold }
        };

        return new DockPanel
        {
            Margin = new Thickness(0, 2),
            Children =
            {
                thumb,
                new StackPanel
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = series.Title, TextWrapping = TextWrapping.Wrap, MaxLines = 2,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal, Spacing = 6,
                            Children = { modalityChip, count }
                        }
                    }
                }
            }
        };
    }
}
