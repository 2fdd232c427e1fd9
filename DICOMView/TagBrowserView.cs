/*
 * Turns a DICOM image's file-meta and dataset into a tree of nodes for a side panel, with a search
 * box that prunes the tree. TagNode.Build walks each dataset's sorted elements and recurses into
 * sequence items; it can mask values in the patient group. TagBrowserView rebuilds the node list
 * when viewer state changes, but skips the work if the image and the hiding flag are unchanged.
 * After every rebuild and every search edit, the filter runs again over the cached nodes.
 * UiCommand adapts plain delegates to ICommand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Layout;
using DicomCore;

namespace DICOMView;

/// <summary>
/// One node of the metadata tree: top-level tags, sequence items and nested elements
/// merged together (both file-meta and dataset are laid out in one tree).
/// </summary>
internal sealed class TagNode
{
    /// <summary>
    /// Path-style key built from the prefix, the tag description and a running index, so it stays
    /// distinct within one Build call.
    /// </summary>
    public required string Id { get; init; }
    public required string Tag { get; init; }
    public required string Vr { get; init; }
    public required string Name { get; init; }
    public required string Value { get; init; }
    public List<TagNode>? Children { get; init; }

    public static List<TagNode> Build(DicomDataset ds, string prefix, bool hidePatient)
    {
        var nodes = new List<TagNode>();
        var index = 0;
        foreach (var element in ds.SortedElements)
        {
            // The running index keeps keys distinct even when two elements share a description.
            // For example, the fourth element under prefix "meta" gets "meta/<description>#3".
            var key = $"{prefix}/{element.Tag.Description}#{index++}";
            List<TagNode>? children = null;
            // Each sequence item becomes a child node with empty Tag, Vr and Value. Its Id counts
            // from 0, its label counts from 1, and its elements use the item Id as their prefix.
            if (element.Items is { } items)
                children = items.Select((item, i) => new TagNode
                {
                    Id = $"{key}/item{i}",
                    Tag = "",
                    Vr = "",
                    Name = $"{L.T("Item")} {i + 1}",
                    Value = "",
                    Children = Build(item, $"{key}/item{i}", hidePatient)
                }).ToList();

            var value = ds.DisplayValue(element);
            // Group 0x0010 is the DICOM patient group. Non-empty values there are replaced by
            // dots, and empty values stay empty.
            if (hidePatient && element.Tag.Group == 0x0010 && value.Length > 0)
                value = "•••";
            nodes.Add(new TagNode
            {
                Id = key,
                Tag = element.Tag.Description,
                Vr = element.Vr?.ToString() ?? "??",
                Name = element.Tag.Name,
                Value = value,
                Children = children
            });
        }
        return nodes;
    }

    private bool OwnMatch(string q) =>
        Tag.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        Value.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty query matches everything. Otherwise a node matches if it matches itself or if any
    /// descendant matches.
    /// </summary>
    private bool Matches(string q) =>
        q.Length == 0 || OwnMatch(q) || (Children?.Any(c => c.Matches(q)) ?? false);

    /// <summary>Subtree pruned to nodes matching `q` (whole subtree on self-match).</summary>
    public TagNode? Filtered(string q)
    {
        // If the node itself matches, the whole original subtree is returned unchanged. If only
        // descendants match, a copy is made that keeps just the matching children. For example, a
        // sequence whose only match is one nested element comes back holding only that path.
        if (!Matches(q)) return null;
        if (q.Length == 0 || OwnMatch(q)) return this;
        return new TagNode
        {
            Id = Id, Tag = Tag, Vr = Vr, Name = Name, Value = Value,
            Children = Children?.Select(c => c.Filtered(q)).OfType<TagNode>().ToList()
        };
    }
}

/// <summary>
/// DICOM tag browser panel: tree view over file-meta and dataset with search.
/// </summary>
internal sealed class TagBrowserView : DockPanel
{
    private readonly ViewerState _state;
    private readonly TextBox _search;
    private readonly TextBlock _fileInfo;
    private readonly TreeView _tree;

    /// <summary>
    /// _builtFor and _builtHidden record the image and hiding flag that _nodes was built from.
    /// Rebuild skips the work when both are unchanged.
    /// </summary>
    private List<TagNode> _nodes = new();
    private ImageItem? _builtFor;
    private bool _builtHidden;

    public TagBrowserView(ViewerState state)
    {
        _state = state;
        MinWidth = 280;

        var title = new TextBlock
        {
            Text = L.T("DICOM Tags"), FontWeight = FontWeight.SemiBold, FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        var openFolder = new Button
        {
            Content = Ui.Icon("IconFolderOpen", 16),
            Padding = new Thickness(5), Background = Brushes.Transparent, BorderThickness = new Thickness(0)
        };
        ToolTip.SetTip(openFolder, Platform.FileManagerName);
        openFolder.Click += (_, _) =>
        {
            // Does nothing when no image is current.
            if (_state.CurrentRef?.Item is { } item) Platform.ShowInFileManager(item.Path, true);
        };
        var titleRow = new DockPanel
        {
            Margin = new Thickness(10, 8, 6, 0),
            Children = { openFolder, title }
        };
        DockPanel.SetDock(openFolder, Dock.Right);

        _search = new TextBox
        {
            Watermark = L.T("Search tags"),
            Margin = new Thickness(8),
            InnerLeftContent = new Border { Padding = new Thickness(6, 0, 0, 0), Child = Ui.Icon("IconSearch", 14) }
        };
        _search.TextChanged += (_, _) => ApplyFilter();

        _fileInfo = new TextBlock
        {
            FontSize = 11, Opacity = 0.65,
            Margin = new Thickness(10, 0, 10, 4),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var header = new StackPanel { Children = { titleRow, _search, _fileInfo } };
        DockPanel.SetDock(header, Dock.Top);
        Children.Add(header);

        _tree = new TreeView
        {
            FontSize = 12,
            ItemTemplate = new FuncTreeDataTemplate<TagNode>(
                (node, _) => Row(node),
                n => n.Children ?? new List<TagNode>())
        };
        Children.Add(_tree);

        // ShowTags is in this list so that opening the panel triggers the rebuild that Rebuild
        // skipped while the panel was hidden.
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ViewerState.FrameIndex) or nameof(ViewerState.Series)
                or nameof(ViewerState.HidePatientInfo) or nameof(ViewerState.ShowTags))
                Rebuild();
        };
        Rebuild();
    }

    private void Rebuild()
    {
        // While the panel is hidden, neither the tree nor the cache changes.
        if (!_state.ShowTags) return;
        var image = _state.CurrentRef?.Item;
        if (image == null)
        {
            _nodes = new();
            _builtFor = null;
            _fileInfo.Text = "";
            ApplyFilter();
            return;
        }
        // A frame change that leaves the same ImageItem, with the same hiding flag, keeps the
        // existing tree.
        if (image == _builtFor && _builtHidden == _state.HidePatientInfo) return;
        _builtFor = image;
        _builtHidden = _state.HidePatientInfo;
        _fileInfo.Text = System.IO.Path.GetFileName(image.Path) + " · " + image.File.TransferSyntax.Name;
        ToolTip.SetTip(_fileInfo, image.Path);
        // File-meta nodes come first under the prefix "meta". Dataset nodes follow with an empty
        // prefix, so their Ids start with "/" and cannot clash with meta Ids.
        _nodes = TagNode.Build(image.File.Meta, "meta", _state.HidePatientInfo);
        _nodes.AddRange(TagNode.Build(image.Dataset, "", _state.HidePatientInfo));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var q = _search.Text?.Trim() ?? "";
        // The tree gets a new list on every call, and top-level nodes whose subtree has no match
        // are dropped.
        _tree.ItemsSource = _nodes.Select(n => n.Filtered(q)).OfType<TagNode>().ToList();
    }

    private static Control Row(TagNode node)
    {
        // Only sequence-item nodes have an empty Tag, so they are drawn as a plain dimmed label.
        if (node.Tag.Length == 0)
            return new TextBlock { Text = node.Name, Opacity = 0.65 };
        var mono = new FontFamily("Consolas, Menlo, monospace");
        var lbl = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                new TextBlock { Text = node.Tag, FontFamily = mono, FontSize = 11, Opacity = 0.65 },
                new TextBlock { Text = node.Vr, FontFamily = mono, FontSize = 11, Opacity = 0.45 },
                new TextBlock { Text = node.Name, FontWeight = FontWeight.Medium, TextTrimming = TextTrimming.CharacterEllipsis }
            }
        };
        var body = new StackPanel { Spacing = 1, Margin = new Thickness(0, 1), Children = { lbl } };
        // The value line is added only for non-empty values. It is selectable so text can be
        // copied and is capped at four lines.
        if (node.Value.Length > 0)
            body.Children.Add(new SelectableTextBlock
            {
                Text = node.Value, TextWrapping = TextWrapping.Wrap, MaxLines = 4, Opacity = 0.85
            });
        return body;
    }
}

/// <summary>
/// Minimal ICommand backed by delegates.
/// </summary>
internal sealed class UiCommand : System.Windows.Input.ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public UiCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no canExecute delegate, the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    /// <summary>
    /// CanExecute is checked again here, so calls made while the command is disabled do nothing.
    /// </summary>
    public void Execute(object? parameter) { if (CanExecute(parameter)) _execute(); }
    /// <summary>
    /// CanExecuteChanged is raised only from here, so the owner must call Refresh whenever the
    /// condition behind canExecute changes.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
