/*
 * Builds a themed modal message box in code, used for both confirmations and plain notices. Show
 * translates each string through Loc.T and builds a window whose colors come from dynamic resource
 * keys, so they follow the current theme. It then blocks in ShowDialog until a button or the close
 * box ends it. The result is true only when the OK button was clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Metla.Core;

namespace Metla;

static class Dialog {
    /// <summary>
    /// Returns true only for the OK button. Cancel, Esc or closing the window returns false. danger
    /// colors the OK label with the Bad resource.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string text, string ok = "Да", bool danger = false, string cancel = "Отмена") =>
        Show(owner, title, text, ok, cancel, danger);

    public static void Info(Window? owner, string title, string text) {
        Show(owner, title, text, "OK", null, false);
    }

    static bool Show(Window? owner, string title, string text, string ok, string? cancel, bool danger) {
        title = Loc.T(title);
        text = Loc.T(text);
        ok = Loc.T(ok);
        cancel = cancel == null ? null : Loc.T(cancel);
        // An owner is used only if it is visible, because WPF throws when Owner is a window that
        // was never shown. An unowned dialog gets its own taskbar button and centers on screen
        // instead.
        bool owned = owner != null && owner.IsVisible;
        Window win = new Window {
            Owner = owned ? owner : null,
            Title = title,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.Height,
            Width = 470,
            ShowInTaskbar = !owned,
            WindowStartupLocation = owned ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            UseLayoutRounding = true,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
        };
        win.SetResourceReference(Control.BackgroundProperty, "Bg");
        win.SetResourceReference(Control.ForegroundProperty, "Fg");
        // The title bar is themed once the native window handle exists, which SourceInitialized
        // signals.
        win.SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(win);

        // Stays false unless OK is clicked, so closing with the window's close box returns false.
        bool result = false;
        DockPanel root = new();
        Border bar = new() {
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        bar.SetResourceReference(Border.BackgroundProperty, "Toolbar");
        bar.SetResourceReference(Border.BorderBrushProperty, "Line");
        // The bar is added before the body because a DockPanel gives its last child the remaining
        // space. Docking the bar to the bottom first lets the body fill the rest.
        DockPanel.SetDock(bar, Dock.Bottom);
        StackPanel buttons = new() {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Button okButton = new() { Content = ok, IsDefault = true, MinWidth = 84 };
        if (danger)
            okButton.SetResourceReference(Control.ForegroundProperty, "Bad");
        okButton.Click += (_, _) => {
            result = true;
            win.Close();
        };
        buttons.Children.Add(okButton);
        if (cancel != null) {
            Button cancelButton = new() { Content = cancel, IsCancel = true, MinWidth = 84, Margin = new Thickness(8, 0, 0, 0) };
            cancelButton.Click += (_, _) => {
                result = false;
                win.Close();
            };
            buttons.Children.Add(cancelButton);
        } else {
            // With no cancel button, Esc also fires OK, so an info box closes with either Enter or
            // Esc.
            okButton.IsCancel = true;
        }
        bar.Child = buttons;
        root.Children.Add(bar);

        StackPanel body = new() { Margin = new Thickness(16, 14, 16, 16) };
        body.Children.Add(new TextBlock {
            Text = title,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        });
        TextBlock message = new() { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
        // Messages over 800 characters scroll inside a 340-pixel-high area so long error text
        // cannot stretch the window. SizeToContent.Height then sizes the window around everything
        // else.
        if (text.Length > 800) {
            body.Children.Add(new ScrollViewer {
                Content = message,
                MaxHeight = 340,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            });
        } else {
            body.Children.Add(message);
        }
        root.Children.Add(body);
        win.Content = root;
        win.ShowDialog();
        return result;
    }
}
