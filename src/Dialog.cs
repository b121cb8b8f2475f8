using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JalsaNex;

// A modal message in the launcher's own look. It is owned by the given window when
// that window is loaded, and centred on the screen otherwise. The look comes from
// Dialog.xaml.
public sealed class Dialog : Window
{
    public string Message { get; private set; }

    /// <summary>
    /// Stays false unless a yes button is clicked, so Escape, another button or closing the window
    /// any other way all answer no.
    /// </summary>
    private bool answer;

    private Dialog(Window owner, string title, string message, string[] buttons)
    {
        Message = message;
        Title = title;
        WindowStyle = WindowStyle.None;
        // AllowsTransparency only works with WindowStyle.None, which is set just above.
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        UseLayoutRounding = true;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Foreground = Xaml.Brush("Text2");
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        // WPF refuses an Owner that has not been shown yet, hence the IsLoaded check.
        if (owner != null && owner.IsLoaded)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Activates the same way its owner does.
            ShowActivated = owner.ShowActivated;
        }
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var box = Xaml.Load<Border>("Dialog.xaml");
        box.Width = 470;
        Content = box;

        Xaml.Find<TextBlock>(box, "TitleText").Text = title;
        Xaml.Find<TextBlock>(box, "MessageText").Text = message;

        // No title bar: the header moves the window.
        Xaml.Find<Border>(box, "Header").MouseLeftButtonDown += delegate { DragMove(); };

        var panel = Xaml.Find<StackPanel>(box, "Buttons");
        // The first button is yes.
        for (int i = buttons.Length - 1; i >= 0; i--)
        {
            // The loop runs backwards, so for Yes, No the No button is added first and Yes ends up
            // last in the panel.
            bool yes = i == 0;
            var button = new Button { Content = buttons[i], MinWidth = 88, Margin = new Thickness(8, 0, 0, 0) };
            // The action to take is the one the eye goes to; the other one stays quiet.
            if (yes)
                button.Style = Xaml.Style("Primary");
            // Enter picks yes; with a single OK button, that button is the default.
            button.IsDefault = yes;
            button.Click += delegate { Choose(yes); };
            panel.Children.Add(button);
        }

        KeyDown += delegate(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Choose(false);
        };
    }

    public void Choose(bool yes)
    {
        answer = yes;
        Close();
    }

    public static bool Ask(Window owner, string title, string message)
    {
        var dialog = new Dialog(owner, title, message, new[] { "Yes", "No" });
        dialog.ShowDialog();
        return dialog.answer;
    }

    public static void Show(Window owner, string title, string message)
    {
        new Dialog(owner, title, message, new[] { "OK" }).ShowDialog();
    }
}
