using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OddLauncher;

/// <summary>The game's start options that the main window does not set itself: whether it keeps a crash log.</summary>
public sealed class OptionsDialog : Window
{
    private readonly CheckBox crashLog = new()
    {
        Content = "Keep a crash log (crash.log beside the launcher) when the game stops with an error",
        Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8)
    };

    public OptionsDialog(bool gameRunning)
    {
        Title = "Options";
        Width = 480; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(43, 27, 77));
        FontFamily = new FontFamily("Segoe UI");

        var panel = new StackPanel { Margin = new Thickness(12) };
        crashLog.IsChecked = Settings.CrashLog;
        panel.Children.Add(crashLog);
        // While the game runs, the change waits for its next start.
        if (gameRunning)
            panel.Children.Add(new TextBlock
            {
                Text = "The game is running: the change applies the next time it starts.",
                Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var ok = new Button { Content = "OK", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        ok.Click += (_, _) =>
        {
            Settings.Set("CrashLog", crashLog.IsChecked == true ? "1" : "0");
            DialogResult = true;
        };
        bottom.Children.Add(ok);
        bottom.Children.Add(new Button { Content = "Cancel", Padding = new Thickness(10, 4, 10, 4), IsCancel = true });
        panel.Children.Add(bottom);
        Content = panel;
    }
}
