/*
 * Shows read-only, monospaced text in a modal window centred on its owner. It has a button that
 * copies all of the text and, when a copy value is given, a second button that copies only that
 * value. Show is the only entry point; the private constructor builds the whole layout in code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GitManager;

internal sealed class TextInfoDialog : Window
{
    private readonly TextBox _contentBox;
    /// <summary>
    /// Empty when the caller passed null; an empty or blank value leaves out the second copy
    /// button.
    /// </summary>
    private readonly string _copyValue;

    private TextInfoDialog(string title, string content, string copyValue)
    {
        Title = title;
        Width = 680;
        Height = 460;
        MinWidth = 480;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        _copyValue = copyValue;

        // IsReadOnly still lets the user select and copy parts of the text.
        _contentBox = new TextBox
        {
            Text = content,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(10),
            FontFamily = new FontFamily("Consolas"),
        };

        var copyButton = new Button
        {
            Content = "复制全部",
            MinWidth = 90,
            Style = (Style)Application.Current.FindResource("PrimaryButton")
        };
        copyButton.Click += CopyButton_Click;

        var closeButton = new Button { Content = "关闭", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
        closeButton.Click += (_, _) => Close();

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        footer.Children.Add(copyButton);
        if (!string.IsNullOrWhiteSpace(_copyValue))
        {
            var copyValueButton = new Button { Content = "复制访问 URL", MinWidth = 110, Margin = new Thickness(8, 0, 0, 0) };
            copyValueButton.Click += CopyValueButton_Click;
            footer.Children.Add(copyValueButton);
        }
        footer.Children.Add(closeButton);

        var root = new DockPanel { Margin = new Thickness(16) };
        // The footer is added before the text box because DockPanel gives the remaining space to
        // its last child; in the reverse order, the footer would take that space instead.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(_contentBox);
        Content = root;
    }

    /// <summary>
    /// ShowDialog blocks until the window closes; a null copy value becomes an empty string.
    /// </summary>
    public static void Show(Window owner, string title, string content, string? copyValue = null)
        => new TextInfoDialog(title, content, copyValue ?? "") { Owner = owner }.ShowDialog();

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        // The button caption changes to confirm the copy and keeps the new caption for the rest of
        // the dialog's life.
        Clipboard.SetText(_contentBox.Text);
        ((Button)sender).Content = "已复制";
    }

    private void CopyValueButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the constructor's check, so the handler does nothing when the value is blank.
        if (string.IsNullOrWhiteSpace(_copyValue)) return;
        Clipboard.SetText(_copyValue);
        ((Button)sender).Content = "URL 已复制";
    }
}
