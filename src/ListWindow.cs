/*
 * Builds and shows a modal list dialog entirely in code. It holds a DataGrid with one text column
 * per Column description, and a bottom bar with a summary line, an optional action button and a
 * close button. Every caption passes through Loc.T. Colours come from the Bg, Fg and Muted
 * resources, so the current theme applies and later theme changes reach the open window.
 */
using Metla.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Metla;

/// <summary>Диалоговое окно со списком строк-объектов, где колонки берутся через рефлексию.</summary>
internal static class ListWindow
{
    /// <summary>
    /// Path serves as both the binding path and the sort path. A Width of 0 or less gives a star
    /// column that shares the leftover space, and Right right-aligns the cell text. Middle centres
    /// the text vertically; with false it stays at the top of the row.
    /// </summary>
    public sealed record Column(string Header, string Path, double Width = 0, bool Right = false)
    {
        public bool Middle { get; init; } = true;
    }

    public static void Show(Window? owner, string title, string summary, System.Collections.IEnumerable items,
        IEnumerable<Column> columns, string? actionText = null, Action<object>? action = null)
    {
        // An owner that is not visible is not used, and the dialog then gets its own taskbar
        // button and centres on the screen.
        bool hasOwner = owner is not null && owner.IsVisible;
        title = Loc.T(title);
        summary = Loc.T(summary);
        actionText = actionText is null ? null : Loc.T(actionText);
        var win = new Window
        {
            Owner = hasOwner ? owner : null,
            Title = title,
            Width = 860,
            Height = 540,
            MinWidth = 500,
            MinHeight = 300,
            ShowInTaskbar = !hasOwner,
            WindowStartupLocation = hasOwner ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            UseLayoutRounding = true,
        };
        win.SetResourceReference(Control.BackgroundProperty, "Bg");
        win.SetResourceReference(Control.ForegroundProperty, "Fg");
        win.SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(win);
        var dock = new DockPanel { Margin = new Thickness(10) };

        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = true };
        DockPanel.SetDock(bottom, Dock.Bottom);
        // IsCancel lets Escape close the dialog as well.
        var close = new Button { Content = Loc.T("Закрыть"), MinWidth = 84, IsCancel = true, Margin = new Thickness(6, 0, 0, 0) };
        close.Click += (_, _) => win.Close();
        DockPanel.SetDock(close, Dock.Right);
        // Right-docked children stack inward from the right edge in the order they are added. The
        // close button therefore ends up rightmost, the action button sits left of it, and the
        // summary text, added last, fills the rest.
        bottom.Children.Add(close);

        var grid = new DataGrid { SelectionMode = DataGridSelectionMode.Single };
        foreach (var c in columns)
        {
            var (header, path, width, right) = c;
            var col = new DataGridTextColumn
            {
                Header = Loc.T(header),
                Binding = new Binding(path),
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
                SortMemberPath = path,
            };
            // Each column gets its own style so right alignment applies only where it is
            // requested; long text is cut with an ellipsis.
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, c.Middle ? VerticalAlignment.Center : VerticalAlignment.Top));
            if (right)
            {
                style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right));
            }
            col.ElementStyle = style;
            grid.Columns.Add(col);
        }
        grid.ItemsSource = items;

        if (actionText is not null && action is not null)
        {
            var btn = new Button { Content = actionText, Margin = new Thickness(6, 0, 0, 0) };
            // The action receives the selected row object, which is null when nothing is selected.
            // A double-click anywhere on the grid calls the action in the same way.
            btn.Click += (_, _) => action(grid.SelectedItem);
            DockPanel.SetDock(btn, Dock.Right);
            bottom.Children.Add(btn);
            grid.MouseDoubleClick += (_, _) => action(grid.SelectedItem);
        }

        var text = new TextBlock { Text = summary, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        bottom.Children.Add(text);

        // The bottom bar is added before the grid so that the grid, as the last child, fills the
        // remaining space.
        dock.Children.Add(bottom);
        dock.Children.Add(grid);
        win.Content = dock;
        // ShowDialog returns only after the window has closed.
        win.ShowDialog();
    }
}
