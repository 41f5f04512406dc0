/*
 * Shows a modal picker of the .bmp files in the game's ART\TEXTURES folder as a wrapping grid of
 * tiled thumbnails. The "Use this texture" button or a double-click stores the selected item's
 * game-relative path in Chosen and the tint checkbox state in Single, then sets DialogResult to
 * true. Import passes a chosen picture file and the Skeleton to BreedEdits.ImportTexture, then
 * rebuilds the list and selects the name it returns. Callers read Chosen and Single only after the
 * dialog returns true.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OddLauncher;

/// <summary>
/// Pick a ball (or prop) texture from the game's own art/textures folder, with a thumbnail each;
/// Import adds a picture to that folder (converted into the game's colours) and
/// selects it, so the same dialog covers choosing and importing.
/// </summary>
public sealed class TextureDialog : Window
{
    /// <summary>
    /// Holds a path of the form \art\textures\name.bmp in lower case; it stays null unless a
    /// texture was confirmed.
    /// </summary>
    public string? Chosen;
    public bool Single;
    private readonly ListBox list = new();
    private readonly CheckBox tint = new() { Content = "Tint it with the ball's colour (single-colour texture)" };
    /// <summary>
    /// Used only to pass to BreedEdits.ImportTexture when a picture is imported.
    /// </summary>
    private readonly Skeleton skel;

    public TextureDialog(Skeleton s)
    {
        skel = s;
        Title = "Add a texture";
        Width = 560; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(43, 27, 77));
        FontFamily = new FontFamily("Segoe UI");

        var panel = new DockPanel { Margin = new Thickness(12) };
        var hint = new TextBlock
        {
            Text = "Textures in the game's art\\textures folder. Import adds any picture (PNG, JPG, BMP) "
                + "to that folder, converted to the game's colours.",
            Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        tint.Foreground = Brushes.White; tint.VerticalAlignment = VerticalAlignment.Center;
        tint.Margin = new Thickness(0, 0, 12, 0);
        var importBtn = new Button { Content = "Import picture...", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        importBtn.Click += (_, _) => Import();
        var use = new Button { Content = "Use this texture", Padding = new Thickness(10, 4, 10, 4), IsDefault = true };
        use.Click += (_, _) =>
        {
            // Does nothing when no item is selected, so the dialog stays open.
            if (list.SelectedItem is ListBoxItem { Tag: string name })
            {
                Chosen = name;
                Single = tint.IsChecked == true;
                DialogResult = true;
            }
        };
        bottom.Children.Add(importBtn);  // Import left of "Use this texture"
        bottom.Children.Add(tint);
        bottom.Children.Add(use);
        panel.Children.Add(bottom);

        list.Background = new SolidColorBrush(Color.FromRgb(58, 39, 102));
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // A WrapPanel with horizontal scrolling turned off lays the thumbnails out in rows that
        // wrap at the list's width.
        list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        // Repeats the Use button's action, so a double-click on a thumbnail confirms it straight
        // away.
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is ListBoxItem { Tag: string name })
            {
                Chosen = name;
                Single = tint.IsChecked == true;
                DialogResult = true;
            }
        };
        panel.Children.Add(list);
        Content = panel;
        Fill(null);
    }

    /// <summary>
    /// Rebuilds the whole list from disk; a missing folder leaves it empty. When select matches an
    /// item's path, ignoring case, that item is selected and scrolled into view.
    /// </summary>
    private void Fill(string? select)
    {
        list.Items.Clear();
        string dir = Path.Combine(BreedStore.GameDir, "ART", "TEXTURES");
        if (!Directory.Exists(dir)) return;
        foreach (string f in Directory.GetFiles(dir, "*.bmp").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            BitmapSource? img = null;
            // A file that fails to decode still gets a cell, with a grey square in place of its
            // thumbnail.
            try { img = BitmapFrame.Create(new Uri(f), BitmapCreateOptions.None, BitmapCacheOption.OnLoad); }
            catch { }
            var cell = new StackPanel { Width = 92, Margin = new Thickness(4) };
            cell.Children.Add(new Border
            {
                Width = 80, Height = 80,
                Background = img == null ? Brushes.Gray : new ImageBrush(img) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 0.5, 0.5) }
            });
            cell.Children.Add(new TextBlock { Text = Path.GetFileNameWithoutExtension(f), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
            // The tag uses the game's own path form, and the same form is compared against the
            // name that Import selects.
            string name = "\\art\\textures\\" + Path.GetFileName(f).ToLowerInvariant();
            var item = new ListBoxItem { Content = cell, Tag = name };
            list.Items.Add(item);
            if (select != null && name.Equals(select, StringComparison.OrdinalIgnoreCase)) { list.SelectedItem = item; list.ScrollIntoView(item); }
        }
    }

    private void Import()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import a picture as a texture",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*"
        };
        if (d.ShowDialog(this) != true) return;
        try
        {
            // Any failure during the import is shown in a message box, and the list is left as it
            // was.
            string name = BreedEdits.ImportTexture(d.FileName, skel, 128);
            Fill(name);
        }
        catch (System.Exception e)
        { MessageBox.Show(this, "Could not import that picture: " + e.Message, "Add a texture"); }
    }
}
