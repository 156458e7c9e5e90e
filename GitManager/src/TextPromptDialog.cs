/*
 * Asks for one line of text in a modal window and returns it trimmed, or null when the user
 * cancels or closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace GitManager;

internal sealed class TextPromptDialog : Window
{
    private readonly TextBox _input;

    private TextPromptDialog(string title, string prompt, string initialValue, string confirmText)
    {
        Title = title;
        Width = 420;
        MinHeight = 180;
        // The width is fixed while the height follows the content, so a long wrapped prompt makes
        // the window taller.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        _input = new TextBox { Text = initialValue, MinWidth = 340 };
        // IsDefault lets Enter confirm; IsCancel on the other button lets Escape close the window
        // with a false result.
        var okButton = new Button { Content = confirmText, MinWidth = 80, IsDefault = true };
        // Setting DialogResult on a modal window closes it.
        okButton.Click += (_, _) => DialogResult = true;
        var cancelButton = new Button { Content = "取消", MinWidth = 80, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        root.Children.Add(_input);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        root.Children.Add(buttons);
        Content = root;
        // Focusing the box and selecting all of its text on load lets typing replace the initial
        // value at once.
        Loaded += (_, _) => { _input.Focus(); _input.SelectAll(); };
    }

    public static string? Show(Window owner, string title, string prompt, string initialValue = "", string confirmText = "确认")
    {
        var dialog = new TextPromptDialog(title, prompt, initialValue, confirmText) { Owner = owner };
        // Anything other than an explicit OK returns null; a confirmed blank entry comes back as
        // an empty string, which callers must tell apart from null.
        if (dialog.ShowDialog() != true) return null;
        return dialog._input.Text.Trim();
    }
}
