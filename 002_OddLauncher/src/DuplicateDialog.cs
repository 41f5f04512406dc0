using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OddLauncher;

/// <summary>Asks for the file name and breed name of a copy of a breed.</summary>
public sealed class DuplicateDialog : Window
{
    /// <summary>Set when the dialog closes with OK: the cleaned file name and the breed name.</summary>
    public string FileName = "", BreedName = "";
    private readonly TextBox fileBox = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox nameBox = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock error = new() { Foreground = Brushes.Orange, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };

    public DuplicateDialog(Breed source)
    {
        Title = "Duplicate " + source.Title;
        Width = 420; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(43, 27, 77));
        FontFamily = new FontFamily("Segoe UI");

        fileBox.Text = BreedFiles.SuggestFile(source.FileName);
        nameBox.Text = source.Title + " 2";
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = "File name (up to 8 letters or digits):", Foreground = Brushes.White });
        panel.Children.Add(fileBox);
        panel.Children.Add(new TextBlock { Text = "Breed name:", Foreground = Brushes.White });
        panel.Children.Add(nameBox);
        panel.Children.Add(error);

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var ok = new Button { Content = "Make the copy", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        ok.Click += (_, _) => Accept();
        bottom.Children.Add(ok);
        bottom.Children.Add(new Button { Content = "Cancel", Padding = new Thickness(10, 4, 10, 4), IsCancel = true });
        panel.Children.Add(bottom);
        Content = panel;
    }

    /// <summary>A refused name is explained in the dialog, which stays open.</summary>
    private void Accept()
    {
        string file = BreedFiles.CleanFileName(fileBox.Text);
        if (file.Length == 0 || file.Length > 8) error.Text = "The file name must be 1 to 8 letters or digits.";
        else if (BreedFiles.Exists(file)) error.Text = $"A breed called {file} already exists.";
        else if (string.IsNullOrWhiteSpace(nameBox.Text)) error.Text = "Give the new breed a name.";
        else
        {
            FileName = file;
            BreedName = nameBox.Text.Trim();
            DialogResult = true;
        }
    }
}
