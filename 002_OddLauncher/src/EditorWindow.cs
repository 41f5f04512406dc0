/*
 * A window for editing one breed. It loads the game skeleton and the breed's model from the first
 * .odd file in the breed folder, then shows the model in a 3D preview beside four tabs: Balls,
 * Info & egg, Tricks and the raw LNZ breed text. Every change runs through Edit, which applies it
 * to the model and then calls RefreshAll to rebuild the text box, the prop list and the ball list
 * from the model. The shared loading flag is raised whenever code fills controls, so their change
 * handlers do not write the values back as edits. Save, or Save as new breed, writes the text,
 * textures, info and any pending tricks to disk, and Save can also update an already hatched pet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OddLauncher;

/// <summary>The window shown while editing one breed.</summary>
public sealed class EditorWindow : Window
{
    /// <summary>
    /// Text colours and the panel background shared by every control the window builds. Dim is used
    /// for labels and for balls that have been removed.
    /// </summary>
    private static readonly Brush Fg = Brushes.White;
    private static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(0xC9, 0xB8, 0xF0));
    private static readonly Brush Panel = new SolidColorBrush(Color.FromRgb(0x3A, 0x27, 0x66));

    /// <summary>
    /// The launcher's entry for the breed. Its folder is where the .odd file, the pet save and the
    /// tricks donor list are looked up.
    /// </summary>
    private readonly Breed breed;
    private readonly BreedModel model;
    private readonly Skeleton skel;
    /// <summary>
    /// True for an original game breed. Save refuses to run and its button stays disabled, so
    /// changes can only leave as a new breed.
    /// </summary>
    private readonly bool stock;

    /// <summary>
    /// The preview canvas. Its Selected index is the current ball for every editing method, and -1
    /// or an out-of-range value means no ball is selected.
    /// </summary>
    private readonly PreviewCanvas view;
    private readonly ListBox ballList, lineList;
    private readonly TextBox lnzBox, colorBox, sizeBox, outlineBox, xBox, yBox, zBox, nameBox, fileBox, lineColorBox, lineStartBox, lineEndBox;
    private readonly TextBlock ballTitle, status;
    private readonly Border swatch;
    private readonly StackPanel offsetPanel, linePanel;
    private readonly ComboBox propBox, textureBox;
    private readonly CheckBox showRemoved, allLikeIt;
    private readonly Button removeButton, connectButton, saveButton;
    /// <summary>
    /// Created in Build, which the constructor calls, so it is set before any user action. Save
    /// guards it with ?. and the test hooks use !.
    /// </summary>
    private InfoTab? infoTab;
    /// <summary>
    /// The trick plan UseTricks made. It is held here until WriteTricks puts it into a file; Save
    /// clears it afterwards.
    /// </summary>
    private Tricks.Plan? pendingTricks;
    private readonly ComboBox tricksBox;
    private readonly TextBlock tricksNote, tricksList;
    /// <summary>
    /// Assigned in Build. The null! only satisfies the compiler until the constructor calls Build.
    /// </summary>
    private TabControl tabs = null!;
    /// <summary>
    /// When set, Save uses this answer instead of asking about the hatched pet with a message box.
    /// </summary>
    public MessageBoxResult? AutoAnswerPetUpdate;
    /// <summary>
    /// Set by every successful Edit and by typing in the name or the info tab while not loading. It
    /// is cleared only after a save fully succeeds, and the Closing handler asks before it discards
    /// changes.
    /// </summary>
    public bool Dirty { get; private set; }

    /// <summary>
    /// A dim caption placed above a box, with a small gap over it.
    /// </summary>
    private static TextBlock Label(string s) =>
        new() { Text = s, Foreground = Dim, Margin = new Thickness(0, 6, 0, 2) };

    /// <summary>
    /// Every action button shares this orange look. The handler is attached once here.
    /// </summary>
    private static Button Btn(string s, RoutedEventHandler h)
    {
        var b = new Button
        {
            Content = s, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 6, 0),
            FontWeight = FontWeights.SemiBold, Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xA6, 0x3A)),
            Foreground = new SolidColorBrush(Color.FromRgb(0x2B, 0x1B, 0x4D)),
        };
        b.Click += h;
        return b;
    }

    /// <summary>A number box. <paramref name="apply"/> runs the edit a little after you stop typing, on Enter, and when the box loses focus.</summary>
    private StackPanel Field(string label, TextBox box, Action apply, double width = 64)
    {
        // Each call makes its own timer, so every number box debounces on its own.
        box.Width = width;
        box.Margin = new Thickness(0, 0, 8, 0);
        // Typing restarts this 350 ms timer, so apply runs once about a third of a second after
        // the last keystroke rather than on every character.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        timer.Tick += (_, _) => { timer.Stop(); apply(); };
        // Ignored while loading, so Put filling the box from the model does not start an edit.
        // Each keystroke stops the timer and starts it again.
        box.TextChanged += (_, _) => { if (loading) return; timer.Stop(); timer.Start(); };
        // Focus loss applies at once even if nothing changed. ApplyFields and ApplyLine compare
        // against the model and do nothing when the values are the same.
        box.LostFocus += (_, _) => { timer.Stop(); apply(); };
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { timer.Stop(); apply(); } };
        var p = new StackPanel(); p.Children.Add(Label(label)); p.Children.Add(box); return p;
    }

    public EditorWindow(Breed b)
    {
        breed = b;
        // Decides whether Save is allowed at all. See the window title and the save button below.
        stock = BreedFiles.IsStock(b.FileName);
        Title = "Oddballz Breed Editor - " + b.Title + (stock ? " (original breed: save changes as a new breed)" : "");
        Width = 1240; Height = 820; MinWidth = 960; MinHeight = 640;
        Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x1B, 0x4D));
        FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The skeleton supplies the ball layout and the 256-colour palette used by the swatch and
        // the colour picker.
        skel = Skeleton.Load(BreedStore.GameDir);
        // Takes the first .odd file the breed folder holds; every later read of the breed's text
        // goes through this model.
        model = BreedModel.Load(Directory.GetFiles(b.Folder, "*.odd").First(), skel);

        view = new PreviewCanvas { Model = model };
        ballList = new ListBox(); lineList = new ListBox();
        lnzBox = new TextBox(); colorBox = new TextBox(); sizeBox = new TextBox(); outlineBox = new TextBox();
        xBox = new TextBox(); yBox = new TextBox(); zBox = new TextBox();
        nameBox = new TextBox(); fileBox = new TextBox();
        lineColorBox = new TextBox(); lineStartBox = new TextBox(); lineEndBox = new TextBox();
        ballTitle = new TextBlock(); status = new TextBlock(); swatch = new Border();
        offsetPanel = new StackPanel(); linePanel = new StackPanel();
        propBox = new ComboBox(); textureBox = new ComboBox();
        showRemoved = new CheckBox { Content = "Show removed balls" };
        allLikeIt = new CheckBox { Content = "Also every ball that looks like this one" };
        tricksBox = new ComboBox(); tricksNote = new TextBlock(); tricksList = new TextBlock();
        // The Remove, Connect and Save buttons are kept in fields because SelectBall and the
        // constructor change their text or enabled state later.
        removeButton = Btn("Remove ball", (_, _) => RemoveOrRestore());
        connectButton = Btn("Connect to...", (_, _) => StartConnect());
        saveButton = Btn("Save", (_, _) => Save());

        // Build must come first. It wires the selection handlers and creates the tabs and the info
        // tab that the filling below relies on.
        Content = Build();
        nameBox.Text = model.BreedName ?? b.FileName;
        fileBox.Text = BreedFiles.SuggestFile(b.FileName);
        saveButton.IsEnabled = !stock;
        saveButton.ToolTip = stock ? "The original breeds are kept as they are. Use Save as new breed, or Duplicate in the launcher." : "Save the changes into this breed";
        // The model keeps its text with \n line ends, and Crlf turns every line end into \r\n for
        // the box. For example, "a\r\nb\nc" becomes "a\nb\nc" first and then "a\r\nb\r\nc", so no
        // \r gets doubled.
        lnzBox.Text = Crlf(model.Lnz.Text);
        // The props are filled before the balls because the ball list depends on the model's
        // ShowGroup, which FillProps keeps selected.
        FillProps();
        FillBalls();
        status.Text = "Drag the preview to turn it, scroll to zoom, click a ball to select it. Added balls can be dragged to move them.";

        // Window-wide keys. Escape cancels a pending connect. Delete removes or restores the
        // selected ball only when focus is not in a text box, so Delete still edits text there.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && connecting) { connecting = false; status.Text = "Connecting cancelled."; }
            else if (e.Key == Key.Delete && !(Keyboard.FocusedElement is TextBox) && view.Selected >= 0) RemoveOrRestore();
        };
        // Any answer but Yes cancels the close, so unsaved edits need an explicit confirmation to
        // be lost.
        Closing += (_, e) =>
        {
            if (Dirty && MessageBox.Show(this, "This breed has unsaved changes. Close the editor anyway?",
                "Oddballz Breed Editor", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
    }

    /// <summary>The game's files use Windows line endings.</summary>
    private static string Crlf(string s) => s.Replace("\r\n", "\n").Replace("\n", "\r\n");

    private UIElement Build()
    {
        // Two columns, the preview stretching on the left and a fixed 470 px tab column on the
        // right, over an auto-height save bar that spans both.
        var root = new Grid { Margin = new Thickness(14) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var border = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(0x5B, 0x44, 0xA0)), BorderThickness = new Thickness(1), Child = view,
            Margin = new Thickness(0, 0, 14, 0) };
        // Positions are taken relative to the canvas, the same space that HitTest compares ball
        // screen coordinates in.
        view.MouseLeftButtonDown += (_, e) => PreviewDown(e.GetPosition(view));
        view.MouseMove += (_, e) => PreviewMove(e.GetPosition(view));
        view.MouseLeftButtonUp += (_, e) => PreviewUp(e.GetPosition(view));
        // Each wheel notch multiplies the zoom by 1.15 or divides it by 1.15, kept within 0.3 to
        // 12. For example, 11 zoomed in once gives 12.65, which is clamped to 12.
        view.MouseWheel += (_, e) => { view.ZoomMul = Math.Clamp(view.ZoomMul * (e.Delta > 0 ? 1.15 : 1 / 1.15), 0.3, 12); view.InvalidateVisual(); };
        Grid.SetRow(border, 0); root.Children.Add(border);

        // Right side.
        tabs = new TabControl { Background = Panel };

        var balls = new DockPanel { Margin = new Thickness(8) };
        var top = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(top, Dock.Top);
        var propRow = new DockPanel();
        var propLabel = new TextBlock { Text = "Show prop:", Foreground = Dim, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(propLabel, Dock.Left);
        propRow.Children.Add(propLabel);
        // The prop box's Tag is the group number, with 0 for none. Changing it reposes the body
        // and refills the ball list, because the ball list is read from the posed model, then
        // redraws the preview.
        propBox.SelectionChanged += (_, _) =>
        {
            if (loading || propBox.SelectedItem is not ComboBoxItem it) return;
            model.ShowGroup = (int)it.Tag; model.Pose(); FillBalls(); view.InvalidateVisual();
        };
        propRow.Children.Add(propBox);
        top.Children.Add(propRow);
        showRemoved.Foreground = Dim;
        showRemoved.Margin = new Thickness(0, 6, 0, 0);
        // Toggling the box only changes which balls FillBalls lists; it never changes the model.
        showRemoved.Checked += (_, _) => FillBalls(); showRemoved.Unchecked += (_, _) => FillBalls();
        top.Children.Add(showRemoved);
        balls.Children.Add(top);

        var editor = new StackPanel();
        DockPanel.SetDock(editor, Dock.Bottom);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(Btn("Add ball", (_, _) => AddBallToSelected()));
        actions.Children.Add(removeButton);
        actions.Children.Add(connectButton);
        editor.Children.Add(actions);
        ballTitle.Foreground = Fg; ballTitle.FontSize = 15; ballTitle.FontWeight = FontWeights.SemiBold;
        ballTitle.Margin = new Thickness(0, 10, 0, 0);
        editor.Children.Add(ballTitle);

        var line1 = new StackPanel { Orientation = Orientation.Horizontal };
        line1.Children.Add(Field("Colour", colorBox, ApplyFields, 64));
        swatch.Width = 26; swatch.Height = 22; swatch.BorderBrush = Brushes.White; swatch.BorderThickness = new Thickness(1);
        swatch.VerticalAlignment = VerticalAlignment.Bottom; swatch.Margin = new Thickness(0, 0, 4, 0);
        line1.Children.Add(swatch);
        var pick = Btn("Pick...", (_, _) => PickColour(colorBox, swatch, ApplyFields));
        pick.VerticalAlignment = VerticalAlignment.Bottom; pick.Padding = new Thickness(6, 2, 6, 2);
        line1.Children.Add(pick);
        line1.Children.Add(Field("Size", sizeBox, ApplyFields, 64));
        line1.Children.Add(Field("Outline", outlineBox, ApplyFields, 64));
        editor.Children.Add(line1);

        var line2 = new StackPanel { Orientation = Orientation.Horizontal };
        var texStack = new StackPanel();
        texStack.Children.Add(Label("Texture"));
        textureBox.Width = 260; textureBox.Margin = new Thickness(0, 0, 8, 0);
        // An int Tag is an index into the breed's own texture list, with -1 meaning plain colour.
        // A string Tag is a game art path that must first be added to the breed.
        textureBox.SelectionChanged += (_, _) =>
        {
            if (loading || textureBox.SelectedItem is not ComboBoxItem it) return;
            if (it.Tag is int index) SetSelectedTexture(index);
            else if (it.Tag is string path)
                // Add after the box has finished moving this one.
                Dispatcher.BeginInvoke(new Action(() => { var i = AddTexture(path, false); if (i >= 0) SetSelectedTexture(i); }));
        };
        texStack.Children.Add(textureBox);
        line2.Children.Add(texStack);
        var addTex = Btn("Add texture...", (_, _) => ChooseTexture());
        addTex.VerticalAlignment = VerticalAlignment.Bottom; addTex.Padding = new Thickness(6, 2, 6, 2);
        line2.Children.Add(addTex);
        editor.Children.Add(line2);

        allLikeIt.Foreground = Dim;
        allLikeIt.Margin = new Thickness(0, 4, 0, 0);
        allLikeIt.ToolTip = "Changes the texture of all balls that currently have the same colour and texture as the selected ball";
        editor.Children.Add(allLikeIt);

        offsetPanel.Orientation = Orientation.Horizontal;
        offsetPanel.Children.Add(Field("Offset X", xBox, ApplyFields, 64));
        offsetPanel.Children.Add(Field("Offset Y", yBox, ApplyFields, 64));
        offsetPanel.Children.Add(Field("Offset Z", zBox, ApplyFields, 64));
        offsetPanel.Children.Add(new TextBlock { Text = "or drag it\nin the preview", Foreground = Dim, VerticalAlignment = VerticalAlignment.Bottom, FontSize = 11 });
        editor.Children.Add(offsetPanel);

        var linesTitle = Label("Lines from this ball (line colour -1 = the ball's colour)");
        editor.Children.Add(linesTitle);
        lineList.Height = 78; lineList.Background = Panel; lineList.Foreground = Fg; lineList.BorderThickness = new Thickness(0);
        // Picking a line only copies its values into the line boxes; ShowLine changes nothing in
        // the model.
        lineList.SelectionChanged += (_, _) => { if (!loading) ShowLine(); };
        editor.Children.Add(lineList);
        linePanel.Orientation = Orientation.Horizontal;
        linePanel.Children.Add(Field("Line colour", lineColorBox, ApplyLine, 70));
        linePanel.Children.Add(Field("Start %", lineStartBox, ApplyLine, 50));
        linePanel.Children.Add(Field("End %", lineEndBox, ApplyLine, 50));
        var removeLine = Btn("Remove line", (_, _) => RemoveSelectedLine());
        removeLine.VerticalAlignment = VerticalAlignment.Bottom; removeLine.Padding = new Thickness(6, 2, 6, 2);
        linePanel.Children.Add(removeLine);
        editor.Children.Add(linePanel);
        balls.Children.Add(editor);

        ballList.Background = Panel; ballList.Foreground = Fg; ballList.BorderThickness = new Thickness(0);
        // The list itself is the source here, so syncList is false and SelectBall does not try to
        // reselect the item.
        ballList.SelectionChanged += (_, _) => { if (!loading && ballList.SelectedItem is ListBoxItem it) SelectBall(((Ball)it.Tag).Index, false); };
        balls.Children.Add(ballList);
        tabs.Items.Add(new TabItem { Header = "Balls", Content = balls });

        // The callback runs on each change in the info tab and marks the breed dirty unless the
        // window is filling controls.
        infoTab = new InfoTab(breed, model, () => { if (!loading) Dirty = true; });
        tabs.Items.Add(new TabItem { Header = "Info & egg", Content = infoTab.Root });
        tabs.Items.Add(new TabItem { Header = "Tricks", Content = BuildTricksTab() });

        var text = new DockPanel { Margin = new Thickness(8) };
        var apply = Btn("Apply text to preview", (_, _) => ApplyText());
        DockPanel.SetDock(apply, Dock.Bottom);
        apply.Margin = new Thickness(0, 8, 0, 0); apply.HorizontalAlignment = HorizontalAlignment.Left;
        text.Children.Add(apply);
        lnzBox.AcceptsReturn = true; lnzBox.AcceptsTab = true;
        lnzBox.FontFamily = new FontFamily("Consolas"); lnzBox.FontSize = 12;
        lnzBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        lnzBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        text.Children.Add(lnzBox);
        tabs.Items.Add(new TabItem { Header = "Breed text (LNZ)", Content = text });

        Grid.SetColumn(tabs, 1); root.Children.Add(tabs);

        var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var save = new StackPanel { Orientation = Orientation.Horizontal };
        var name = new StackPanel();
        name.Children.Add(Label("Breed name"));
        nameBox.Width = 180; nameBox.Margin = new Thickness(0, 0, 10, 0);
        name.Children.Add(nameBox);
        save.Children.Add(name);
        // Renaming counts as an unsaved change. The name is written only by Save or Save as new
        // breed.
        nameBox.TextChanged += (_, _) => { if (!loading) Dirty = true; };
        saveButton.VerticalAlignment = VerticalAlignment.Bottom;
        save.Children.Add(saveButton);
        var asNew = new StackPanel { Margin = new Thickness(24, 0, 0, 0) };
        asNew.Children.Add(Label("New file name (up to 8 letters)"));
        // New breed file names are capped at 8 characters, the limit stated in the caption above
        // the box.
        fileBox.Width = 150; fileBox.Margin = new Thickness(0, 0, 10, 0); fileBox.MaxLength = 8;
        asNew.Children.Add(fileBox);
        save.Children.Add(asNew);
        var saveAs = Btn("Save as new breed", (_, _) => SaveAsNew());
        saveAs.VerticalAlignment = VerticalAlignment.Bottom;
        save.Children.Add(saveAs);
        bottom.Children.Add(save);
        status.Foreground = Dim; status.Margin = new Thickness(0, 10, 0, 0); status.TextWrapping = TextWrapping.Wrap;
        bottom.Children.Add(status);
        Grid.SetRow(bottom, 1); Grid.SetColumnSpan(bottom, 2); root.Children.Add(bottom);
        return root;
    }

    // ---- Filling the lists ----

    private bool loading;

    /// <summary>Lists the props the body can show, keeping the current one selected.</summary>
    private void FillProps()
    {
        // Loading is raised so that clearing the items and setting SelectedIndex do not fire the
        // prop handler, which would repose the model and refill the balls.
        loading = true;
        propBox.Items.Clear();
        propBox.Items.Add(new ComboBoxItem { Content = "None (normal look)", Tag = 0 });
        foreach (var g in model.GroupLabels())
            propBox.Items.Add(new ComboBoxItem { Content = $"{g.Value} (group {g.Key})", Tag = g.Key });
        // FindIndex gives -1 when the current ShowGroup is not offered, and Math.Max falls back to
        // entry 0, "None".
        propBox.SelectedIndex = Math.Max(0, propBox.Items.Cast<ComboBoxItem>().ToList().FindIndex((i) => (int)i.Tag == model.ShowGroup));
        loading = false;
    }

    /// <summary>
    /// Strips the "eBall_" prefix for display. An index outside the ball list gives "?", for
    /// example BallName(-1).
    /// </summary>
    private string BallName(int i) => i >= 0 && i < model.Balls.Count ? model.Balls[i].Name.Replace("eBall_", "") : "?";

    /// <summary>
    /// Rebuilds the ball list from the model. Afterwards it selects the same ball again so the
    /// editor panel shows fresh values.
    /// </summary>
    private void FillBalls()
    {
        loading = true;
        // The selection is read before the items are cleared, because clearing the list does not
        // change view.Selected.
        int keep = view.Selected;
        ballList.Items.Clear();
        foreach (var b in model.Balls)
        {
            // Hidden balls are never listed.
            if (b.Hidden) continue;
            // Removed balls are only listed when asked for, and then in a dimmer colour.
            if (b.Omitted && showRemoved.IsChecked != true) continue;
            // Each item's Tag is the Ball, and its text pads the index to three places. Ball 7
            // reads "  7  name", with "   (removed)" added for an omitted ball.
            ballList.Items.Add(new ListBoxItem
            {
                Content = $"{b.Index,3}  {BallName(b.Index)}{(b.Omitted ? "   (removed)" : "")}",
                Tag = b,
                Foreground = b.Omitted ? Dim : Fg,
                FontStyle = b.Omitted ? FontStyles.Italic : FontStyles.Normal,
            });
        }
        // Loading is lowered first because SelectBall raises and lowers it itself. An index past
        // the end of the list, for example after a ball was deleted, becomes -1 so nothing is
        // selected.
        loading = false;
        SelectBall(keep >= model.Balls.Count ? -1 : keep, true);
    }

    private void FillTextures(Ball? b)
    {
        // Entry 0 is always "None" with Tag -1, followed by the breed's textures with their list
        // index as the Tag.
        textureBox.Items.Clear();
        textureBox.Items.Add(new ComboBoxItem { Content = "None (plain colour)", Tag = -1 });
        var list = model.Lnz.TextureList();
        for (int i = 0; i < list.Count; i++)
            textureBox.Items.Add(new ComboBoxItem { Content = $"{i}: {Path.GetFileNameWithoutExtension(list[i].Path)}{(list[i].Single ? "  (tinted with the ball colour)" : "")}", Tag = i });
        // Also the game's own textures, so a breed can use them without bundling a file.
        string game = Path.Combine(BreedStore.GameDir, "ART", "TEXTURES");
        // Game textures come after a disabled header that has Tag -2. The header can never be
        // chosen and never matches a ball's texture.
        if (Directory.Exists(game))
        {
            bool first = true;
            foreach (var f in Directory.GetFiles(game, "*.bmp").OrderBy((f) => f, StringComparer.OrdinalIgnoreCase))
            {
                // The game path is written with backslashes and in lower case, the form passed to
                // AddTexture when such an entry is picked.
                string gamePath = "\\art\\textures\\" + Path.GetFileName(f).ToLowerInvariant();
                // A game file the breed already lists untinted is skipped, matched by file name
                // ignoring case. A tinted (Single) use does not count, so the file is still
                // offered for plain use.
                if (list.Any((t) => !t.Single && Path.GetFileName(t.Path).Equals(Path.GetFileName(f), StringComparison.OrdinalIgnoreCase))) continue;
                if (first) { textureBox.Items.Add(new ComboBoxItem { Content = "--- more textures from the game's art folder ---", IsEnabled = false, Tag = -2 }); first = false; }
                textureBox.Items.Add(new ComboBoxItem { Content = Path.GetFileNameWithoutExtension(f), Tag = gamePath });
            }
        }
        int pick = b?.Texture ?? -1;
        // Only int tags are matched, against the ball's texture index. No ball, or no match,
        // selects entry 0.
        textureBox.SelectedIndex = Math.Max(0, textureBox.Items.Cast<ComboBoxItem>().ToList().FindIndex((i) => i.Tag is int j && j == pick));
        textureBox.IsEnabled = b != null;
    }

    /// <summary>
    /// Lists the lines that touch the ball at either end, each with its Line object as the Tag.
    /// </summary>
    private void FillLines(Ball? b)
    {
        lineList.Items.Clear();
        if (b == null) { ShowLine(); return; }
        foreach (var l in model.Lines.Where((l) => l.A == b.Index || l.B == b.Index))
        {
            // Whichever end is not this ball is shown. A line from ball 3 to ball 12 reads "to 12
            // name   (100% to 100%)" on ball 3, and "to 3 ..." on ball 12.
            int other = l.A == b.Index ? l.B : l.A;
            lineList.Items.Add(new ListBoxItem
            {
                Content = $"to {other} {BallName(other)}   ({l.StartPct:0}% to {l.EndPct:0}%{(l.Color >= 0 ? ", colour " + l.Color : "")})",
                Tag = l, Foreground = Fg,
            });
        }
        // After the clear no line is selected, so ShowLine empties the line boxes and disables the
        // line panel.
        ShowLine();
    }

    private void ShowLine()
    {
        // With no line selected, every box gets an empty string and the panel cannot be edited.
        var l = (lineList.SelectedItem as ListBoxItem)?.Tag as Line;
        linePanel.IsEnabled = l != null;
        Put(lineColorBox, l?.Color.ToString() ?? "");
        Put(lineStartBox, l?.StartPct.ToString("0") ?? "");
        Put(lineEndBox, l?.EndPct.ToString("0") ?? "");
    }

    // ---- The preview: turning it, picking a ball, and moving an added ball ----

    /// <summary>The preview's view direction, as the unit vectors on screen.</summary>
    private (Vector c, Vector3 right, Vector3 up) ViewAxes()
    {
        // Yaw turns the view about the vertical axis and Tilt tips it. At yaw 0 and tilt 0 this
        // gives right = (1,0,0) and up = (0,1,0).
        double cy = Math.Cos(view.Yaw), sy = Math.Sin(view.Yaw), ct = Math.Cos(view.Tilt), st = Math.Sin(view.Tilt);
        var right = new Vector3(cy, 0, sy);                 // the model's x and z as seen on screen
        var up = new Vector3(sy * st, ct, -cy * st);        // and the model's y, tilted with the view
        // The first tuple member is not used by the caller and is left as the default.
        return (default, right, up);
    }

    /// <summary>
    /// Keeps the visible balls whose on-screen circle contains the point, with a radius of at least
    /// 4 px so tiny balls can still be clicked. Squared distances avoid a square root. The ball
    /// with the smallest Depth wins.
    /// </summary>
    private BallRenderer.Placed? HitTest(Point p) =>
        BallRenderer.Place(model, view.Yaw, view.Tilt, view.Zoom, view.Centre)
            .Where((q) => q.B.Visible && (q.Sx - p.X) * (q.Sx - p.X) + (q.Sy - p.Y) * (q.Sy - p.Y) <= Math.Max(q.R, 4) * Math.Max(q.R, 4))
            .OrderBy((q) => q.Depth).Select<BallRenderer.Placed, BallRenderer.Placed?>((q) => q).FirstOrDefault();

    private void PreviewDown(Point p)
    {
        // Each press resets the drag state. Whether it becomes a click, a rotation or a ball move
        // is decided in PreviewMove and PreviewUp.
        dragFrom = p; dragging = true; moved = false; moving = false;
        // The mouse is captured so that the move and release still arrive when the pointer leaves
        // the canvas during a drag.
        view.CaptureMouse();
        // Dragging the selected added ball moves it.
        var hit = HitTest(p);
        // Only an added ball that is already selected can be dragged. Skeleton balls and
        // unselected balls fall through to rotating the view.
        if (!connecting && hit != null && hit.Value.B.Index == view.Selected && hit.Value.B.Added)
        {
            moving = true; moveAcc = default;
            var b = hit.Value.B;
            // Keeps the press-time position. Each move recomputes the ball's place from this point
            // and the total drag, so rounding errors do not build up.
            moveStart = new[] { b.X, b.Y, b.Z };
            // Stay centred on the visible balls while dragging.
            var live = model.Balls.Where((x) => x.Visible).ToList();
            // The view centre is fixed at the middle of the visible balls' bounding box. The list
            // is never empty here because the ball that was hit is visible.
            model.ViewCentre = new[] { (live.Min((x) => x.X) + live.Max((x) => x.X)) / 2, (live.Min((x) => x.Y) + live.Max((x) => x.Y)) / 2, (live.Min((x) => x.Z) + live.Max((x) => x.Z)) / 2 };
            view.FixedZoom = view.Zoom;   // keep the zoom steady while the ball moves
        }
    }
    /// <summary>
    /// The X, Y and Z of the dragged ball when the press began, used by both PreviewMove and
    /// PreviewUp.
    /// </summary>
    private double[] moveStart = new double[3];

    private void PreviewMove(Point p)
    {
        if (!dragging) return;
        // A drag only starts once the pointer has travelled more than 3 px in x plus y. A 2 px
        // right and 1 px down wobble still counts as a click.
        if (Math.Abs(p.X - dragFrom.X) + Math.Abs(p.Y - dragFrom.Y) > 3) moved = true;
        if (!moved) return;
        if (moving)
        {
            // dragFrom is moved after every step, so adding each step's difference keeps the total
            // screen movement since the press. The first counted step also includes the pixels
            // moved before the threshold was passed.
            moveAcc += p - dragFrom;
            var (_, right, up) = ViewAxes();
            double zoom = view.Zoom;
            var b = model.Balls[view.Selected];
            // The screen movement is mapped onto model axes through the view's right and up
            // vectors and divided by the zoom. At yaw 0, tilt 0 and zoom 2, a total of (10, 4) px
            // gives dx = 5, dy = 2 and dz = 0.
            double dx = (right.X * moveAcc.X + up.X * moveAcc.Y) / zoom;
            double dy = (right.Y * moveAcc.X + up.Y * moveAcc.Y) / zoom;
            double dz = (right.Z * moveAcc.X + up.Z * moveAcc.Y) / zoom;
            b.X = moveStart[0] + dx; b.Y = moveStart[1] + dy; b.Z = moveStart[2] + dz;
        }
        else
        {
            // Rotation is 0.01 radian per pixel. Tilt is kept within ±1.4 radians, just short of
            // straight up or down.
            view.Yaw += (p.X - dragFrom.X) * 0.01;
            view.Tilt = Math.Clamp(view.Tilt + (p.Y - dragFrom.Y) * 0.01, -1.4, 1.4);
        }
        dragFrom = p; view.InvalidateVisual();
    }

    private void PreviewUp(Point p)
    {
        // The capture is always released first, whatever the drag turned out to be.
        view.ReleaseMouseCapture();
        dragging = false;
        if (moving)
        {
            moving = false;
            // Write the move into the breed: the offset fields and the LNZ.
            var b = model.Balls[view.Selected];
            double dx = b.X - moveStart[0], dy = b.Y - moveStart[1], dz = b.Z - moveStart[2];
            // The added ball's LNZ row holds its offsets in columns 1 to 3, in LNZ units.
            var row = model.Lnz.Rows("Add Ball")[b.Row];
            // A click that never became a drag moved nothing.
            if (moved) Edit("Moved " + BallName(b.Index) + ".", () =>
                BreedEdits.MoveAdded(model, b, (int)Math.Round(row[1] + dx / model.PetScale), (int)Math.Round(row[2] + dy / model.PetScale), (int)Math.Round(row[3] + dz / model.PetScale)));
            // Back to following the body.
            model.ViewCentre = null;
            view.FixedZoom = null;
            view.InvalidateVisual();
            return;
        }
        // A rotation drag ends here without changing the selection.
        if (moved) return;
        var hit = HitTest(p);
        // The click that finishes a connect also clears the connecting state. Missing every ball
        // cancels it with a message.
        if (connecting)
        {
            connecting = false;
            if (hit == null) { status.Text = "Connecting cancelled: that was not a ball."; return; }
            ConnectSelectedTo(hit.Value.B.Index);
            return;
        }
        // A plain click on empty space clears the selection with -1.
        SelectBall(hit?.B.Index ?? -1, true);
    }

    // Dragging in the preview, and connecting.
    private bool dragging, moved, connecting, moving;
    /// <summary>
    /// The pointer position of the previous move step, or of the press.
    /// </summary>
    private Point dragFrom;
    /// <summary>
    /// The total screen movement of a ball drag since the press.
    /// </summary>
    private Vector moveAcc;

    public void SelectBall(int index, bool syncList)
    {
        // The canvas selection is set first because every editing method reads the current ball
        // from view.Selected.
        view.Selected = index;
        view.InvalidateVisual();
        var b = index < 0 || index >= model.Balls.Count ? null : model.Balls[index];
        // Loading is raised so that filling the boxes, the texture box and the line list below
        // does not fire their edit handlers.
        loading = true;
        if (syncList)
        {
            // With syncList set, the list item whose ball has this index is selected. Balls left
            // out of the list, hidden or not shown as removed, leave it with no selection.
            ballList.SelectedItem = ballList.Items.Cast<ListBoxItem>().FirstOrDefault((i) => ((Ball)i.Tag).Index == index);
            if (ballList.SelectedItem != null) ballList.ScrollIntoView(ballList.SelectedItem);
        }
        ballTitle.Text = b == null ? "No ball selected"
            : BallName(b.Index) + $" (ball {b.Index}{(b.Added ? ", added to " + BallName(b.Base) : ", part of the skeleton")}{(b.Omitted ? ", removed" : "")})";
        Put(colorBox, b?.Color.ToString() ?? "");
        Put(outlineBox, b?.Outline.ToString() ?? "");
        // The swatch only shows a colour for indices 0 to 255 of the palette, and is transparent
        // otherwise.
        swatch.Background = b != null && b.Color >= 0 && b.Color < 256 ? new SolidColorBrush(skel.Palette[b.Color]) : Brushes.Transparent;
        // Offsets exist only for added balls. Skeleton balls have no offset boxes and cannot be
        // dragged.
        offsetPanel.Visibility = b != null && b.Added ? Visibility.Visible : Visibility.Collapsed;
        removeButton.Content = b != null && b.Omitted ? "Restore ball" : "Remove ball";
        removeButton.IsEnabled = connectButton.IsEnabled = b != null;

        // Size, and where an added ball sits.
        string size = "";
        if (b != null)
        {
            // Added balls live in the "Add Ball" section at their own Row, with size in column 10.
            // Skeleton balls live in "Ballz Info" at their ball index, with size in column 5, or 0
            // when the row is shorter. ApplyFields writes to the same columns.
            var rows = model.Lnz.Rows(b.Added ? "Add Ball" : "Ballz Info");
            int r = b.Added ? b.Row : b.Index;
            if (r >= 0 && r < rows.Count)
            {
                size = (b.Added ? rows[r][10] : rows[r].Length > 5 ? rows[r][5] : 0).ToString();
                if (b.Added)
                {
                    Put(xBox, rows[r][1].ToString());
                    Put(yBox, rows[r][2].ToString());
                    Put(zBox, rows[r][3].ToString());
                }
            }
        }
        Put(sizeBox, size);
        FillTextures(b);
        FillLines(b);
        loading = false;
    }

    /// <summary>Sets a box's text, unless it already shows that value.</summary>
    private static void Put(TextBox box, string text)
    {
        // Equal text is left alone, which also avoids firing TextChanged for nothing.
        if (box.Text == text) return;
        // Leave alone a number the user is halfway through typing ("7." is not 7.0).
        if (box.IsKeyboardFocusWithin && double.TryParse(box.Text, out double a) && double.TryParse(text, out double b) && a == b) return;
        // Any other value replaces the text. The number check above only protects a focused box.
        box.Text = text;
    }


    // ---- Editing ----

    /// <summary>Applies an edit to the breed, reporting failures in words rather than losing them.</summary>
    private bool Edit(string message, Action action)
    {
        // The action changes the model; any exception is turned into a status message instead of
        // leaving the handler.
        try { action(); }
        catch (Exception ex)
        {
            // The message is shown as a sentence, so "ball not found" becomes "Ball not found.".
            // An empty message gets a general text.
            status.Text = ex.Message.Length > 0 ? char.ToUpper(ex.Message[0]) + ex.Message[1..] + "." : "That did not work.";
            model.Pose();
            RefreshAll();   // puts the text box and the preview back the way they were
            // Callers use the return value to reselect a ball only after a successful edit.
            return false;
        }
        Dirty = true;
        // RefreshAll rebuilds the text box and the lists, and it reselects the current ball so the
        // boxes show the values that were stored, clamped ones included.
        RefreshAll();
        status.Text = message + " Not saved yet.";
        return true;
    }

    /// <summary>The Tricks tab: pick another breed and take its tricks.</summary>
    private UIElement BuildTricksTab()
    {
        // The tab body sits inside the ScrollViewer returned at the end, so long descriptions can
        // scroll.
        var scroll = new StackPanel { Margin = new Thickness(8) };
        scroll.Children.Add(TrickText("Every breed has its own special tricks (the Honker turns into a blimp, the Zott zaps with its antennae...). Pick a breed to give this one its tricks: its trick animations, sounds and costume props come along, and this breed reacts with them in the same situations. Ordinary behaviour (eating, playing, sleeping) and the look of the body stay as they are."));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(new TextBlock { Text = "Tricks from:", Foreground = Fg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        tricksBox.MinWidth = 200;
        // Every other breed the store lists is offered as a donor; the breed being edited is left
        // out by comparing folders.
        foreach (var other in BreedStore.List().Where((b) => b.Folder != breed.Folder)) tricksBox.Items.Add(new ComboBoxItem { Content = other.Title, Tag = other });
        // Picking a breed only previews its trick lines. Nothing changes until "Use these tricks"
        // is pressed.
        tricksBox.SelectionChanged += (_, _) => ShowTricksOf((tricksBox.SelectedItem as ComboBoxItem)?.Tag as Breed);
        row.Children.Add(tricksBox);
        var go = Btn("Use these tricks", (_, _) =>
        {
            if (tricksBox.SelectedItem is ComboBoxItem it) UseTricks((Breed)it.Tag);
        });
        go.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(go);
        scroll.Children.Add(row);
        tricksList.Foreground = Fg; tricksList.TextWrapping = TextWrapping.Wrap;
        tricksList.Margin = new Thickness(0, 0, 0, 10);
        scroll.Children.Add(tricksList);
        tricksNote.Foreground = Dim; tricksNote.TextWrapping = TextWrapping.Wrap;
        scroll.Children.Add(tricksNote);
        scroll.Children.Add(TrickText("Tip: after taking another breed's tricks, its props are listed under \"Show prop\" in the Balls tab. They are pinned to the same body parts as on the original breed; if one does not sit right on this body, select its balls and move or resize them there."));
        // With no donor picked, the list shows the current breed's own tricks.
        ShowTricksOf(null);
        return new ScrollViewer { Content = scroll, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private static TextBlock TrickText(string s, Brush? b = null) => new() { Text = s, Foreground = b ?? Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };

    /// <summary>The reactions a breed has, read back from its own breed text.</summary>
    private static List<string> TrickLines(Breed b)
    {
        // Any failure, such as a missing file or no TAG resource, gives an empty list, so the tab
        // just shows fewer lines.
        try
        {
            byte[] data = File.ReadAllBytes(Directory.GetFiles(b.Folder, "*.odd").First());
            var resources = NeFile.Resources(data);
            // The first TAG resource's Id names the DEF text that is read.
            string defName = resources.Keys.First((k) => k.Type == "TAG").Id;
            string def = BreedText.Read(data, resources, "DEF", defName) ?? "";
            string[] common = { "favorite color", "poison color", "allergic color", "romantic interest", "other observations", "good scrolling" };
            // Each line is trimmed of spaces and a trailing colon. Empty lines and the standard
            // observation headings, matched case-insensitively by prefix, are dropped, so
            // "Favorite Color:" is removed while "Blimp:" becomes "Blimp".
            return def.Replace("\r", "").Split('\n').Select((l) => l.Trim().TrimEnd(':').Trim())
                .Where((l) => l.Length > 0 && !common.Any((c) => l.ToLowerInvariant().StartsWith(c))).ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>What the current breed reacts with, and what the picked breed would give it.</summary>
    private void ShowTricksOf(Breed? b)
    {
        // The current breed is read again on each call, so the text reflects what is on disk now.
        var now = TrickLines(breed);
        // A blank text means the current breed lists nothing; a picked donor with nothing listed
        // shows "(not listed)" instead.
        if (b == null) tricksList.Text = now.Count > 0 ? breed.Title + "'s tricks now: " + string.Join("; ", now) : "";
        else { var them = TrickLines(b); tricksList.Text = b.Title + "'s tricks: " + (them.Count > 0 ? string.Join("; ", them) : "(not listed)"); }
    }

    /// <summary>Writes the picked breed's Trick section into this one. Returns its report.</summary>
    public string? UseTricks(Breed donor)
    {
        try
        {
            // The plan is made from this breed's file and its current, possibly unsaved, text
            // together with the donor's .odd file. An exception here lands in the catch below.
            var plan = Tricks.Make(model.Path, model.Lnz.Text, Directory.GetFiles(donor.Folder, "*.odd").First(), donor.Title);
            if (!Edit("This breed now has " + donor.Title + "'s tricks.", () =>
            {
                var fresh = Lnz.Parse(plan.Lnz);
                // The sections are cleared and refilled in place, so every holder of model.Lnz
                // sees the new text.
                model.Lnz.Text = fresh.Text; model.Lnz.Sections.Clear(); model.Lnz.Sections.AddRange(fresh.Sections);
                model.Pose();
            })) return null;
            // Only the text has changed so far. The plan is kept until Save or Save as new breed
            // writes it.
            pendingTricks = plan;           // written into the breed when it is saved
            tricksNote.Text = $"Using {donor.Title}'s tricks: {string.Join(", ", plan.Report)}. They are written into the breed when you save"
                + (BreedFiles.PetSave(breed.Folder, model.Code) != null ? "; the hatched pet learns them too (its training for these reactions starts over)." : ".");
            return tricksNote.Text;
        }
        catch (Exception e) { status.Text = "Could not take those tricks: " + e.Message; return null; }
    }

    /// <summary>Carries pending tricks into a file and the pet's save.</summary>
    private string WriteTricks(string odd, bool updatePet)
    {
        // With nothing pending, an empty string is returned, so callers can always add the result
        // to their status text.
        if (pendingTricks == null) return "";
        Tricks.Write(pendingTricks, odd, model.Code);
        string notes = ", " + pendingTricks.DonorTitle + "'s tricks";
        // The pet is updated only when asked to and when Tricks.UpdatePet reports success, which
        // adds the note.
        if (updatePet && Tricks.UpdatePet(breed.Folder, model.Code, pendingTricks)) notes += " (the hatched pet too)";
        return notes;
    }

    private void RefreshAll()
    {
        loading = true;
        // The model's \n text is shown with \r\n line ends.
        lnzBox.Text = Crlf(model.Lnz.Text);
        loading = false;
        // FillProps and then FillBalls, which reselects the current ball and so refreshes every
        // box in the ball editor.
        FillProps();
        FillBalls();
        view.InvalidateVisual();
    }

    /// <summary>Applies the numbers from the ball editor.</summary>
    private void ApplyFields()
    {
        // Runs on debounce, Enter, focus loss and colour picks. It does nothing while loading or
        // with no valid ball selected.
        if (loading || view.Selected < 0 || view.Selected >= model.Balls.Count) return;
        var b = model.Balls[view.Selected];
        string sec = b.Added ? "Add Ball" : "Ballz Info";
        int row = b.Added ? b.Row : b.Index;
        var cur = model.Lnz.Rows(sec);
        // A ball whose row cannot be found in its section is left alone.
        if (row < 0 || row >= cur.Count) return;
        // Only the boxes that differ from what is there.
        var changes = new List<(int Col, double V)>();
        void Num(TextBox box, int col, double min, double max)
        {
            // Text that does not parse is skipped for that column only, and is left in the box as
            // typed.
            if (!double.TryParse(box.Text, out double v)) return;
            // Values are rounded and kept in range. Typing 300 in colour gives 255, and -250 as a
            // skeleton size gives -200.
            v = Math.Clamp(Math.Round(v), min, max);
            // A column the row does not have yet counts as a change, so it is written.
            if (col >= cur[row].Length || cur[row][col] != v) changes.Add((col, v));
        }
        if (b.Added)
        {
            // Added ball columns: colour 4, outline 9, size 10, and offsets 1 to 3.
            Num(colorBox, 4, 0, 255); Num(sizeBox, 10, 1, 400); Num(outlineBox, 9, -1, 20);
            Num(xBox, 1, -999, 999); Num(yBox, 2, -999, 999); Num(zBox, 3, -999, 999);
        }
        else
        {
            // Skeleton ball columns in Ballz Info: colour 0, outline 4, size 5. Only skeleton
            // sizes may go below 1.
            Num(colorBox, 0, 0, 255); Num(sizeBox, 5, -200, 400); Num(outlineBox, 4, -1, 20);
        }
        // No difference means no edit. Leaving an unchanged box therefore does not mark the breed
        // dirty.
        if (changes.Count == 0) return;
        // All changed columns go into one edit, so there is one repose and one status message.
        Edit("Changed " + BallName(b.Index) + ".", () =>
        {
            foreach (var (col, v) in changes) model.Lnz.SetValue(sec, row, col, v);
            model.Pose();
        });
    }

    public int AddBallToSelected(int x = 0, int y = -30, int z = 0, int size = 30, int color = -1)
    {
        // The new ball needs a parent, so nothing happens without a selection and -1 is returned.
        if (view.Selected < 0) { status.Text = "Select the ball the new ball should hang off first."; return -1; }
        var of = model.Balls[view.Selected];
        int found = -1;
        if (Edit("Added a ball to " + BallName(of.Index) + ". Drag it in the preview or type offsets to place it.", () =>
            found = BreedEdits.AddBall(model, of.Index, x, y, z, color >= 0 ? color : of.Color, size, color >= 0 ? -1 : of.Texture)))
            SelectBall(found, true);
        return found;
    }

    public void RemoveOrRestore()
    {
        if (view.Selected < 0) return;
        var b = model.Balls[view.Selected];
        string name = BallName(b.Index);
        // An omitted skeleton ball is restored instead of removed, which matches the button's text
        // set by SelectBall.
        if (b.Omitted)
        {
            Edit("Restored " + name + ".", () => BreedEdits.RestoreBall(model, b.Index));
            return;
        }
        int index = b.Index;
        // The counts are taken before the removal, only to word the status message.
        int kids = BreedEdits.AttachedTo(model, index).Count;
        string kidsNote = kids > 0 ? $" and the {kids} ball{(kids == 1 ? "" : "s")} attached to it" : "";
        int links = model.Lines.Where((l) => l.A == index || l.B == index).Count();
        // Bands are mentioned only for skeleton balls.
        if (!b.Added && links > 0) kidsNote += $" (and its {links} band{(links == 1 ? "" : "s")})";
        string summary = b.Added ? "Removed " + name + kidsNote + "." :
            $"Removed {name}{kidsNote}. {char.ToUpper(name[0]) + name[1..]} is part of the skeleton, so it is hidden rather than deleted; tick \"Show removed balls\" to bring it back.";
        if (Edit(summary, () => BreedEdits.RemoveBall(model, index)))
            SelectBall(b.Added ? -1 : index, true);
    }

    private void StartConnect()
    {
        if (view.Selected < 0) return;
        // Only a flag is set. The next plain click in the preview completes the connect in
        // PreviewUp, and Escape cancels it.
        connecting = true;
        status.Text = "Click the ball to connect " + BallName(view.Selected) + " to (Esc to cancel).";
    }

    public void ConnectSelectedTo(int other)
    {
        int from = view.Selected;
        // A new line uses colour -1, meaning the ball's own colour, and runs from 100% to 100%.
        // The source ball is reselected to list it.
        if (Edit($"Connected {BallName(from)} to {BallName(other)}.", () => BreedEdits.Connect(model, from, other, -1, 100, 100)))
            SelectBall(from, true);
    }

    private void ApplyLine()
    {
        if (loading) return;
        if ((lineList.SelectedItem as ListBoxItem)?.Tag is not Line l) return;
        // All three boxes must hold whole numbers; otherwise nothing is applied yet.
        if (!int.TryParse(lineColorBox.Text, out int c) || !int.TryParse(lineStartBox.Text, out int s) || !int.TryParse(lineEndBox.Text, out int e)) return;
        // Colour is kept within -1 to 255, and both percentages within 1 to 400.
        c = Math.Clamp(c, -1, 255); s = Math.Clamp(s, 1, 400); e = Math.Clamp(e, 1, 400);
        // The stored percentages are rounded before comparing. A box showing 100 for a line at 100
        // therefore makes no edit on focus loss.
        if (c == l.Color && s == (int)Math.Round(l.StartPct, MidpointRounding.AwayFromZero) && e == (int)Math.Round(l.EndPct, MidpointRounding.AwayFromZero)) return;
        Edit("Changed the line.", () => BreedEdits.SetLine(model, l, c, s, e));
    }

    private void RemoveSelectedLine()
    {
        if ((lineList.SelectedItem as ListBoxItem)?.Tag is not Line l) return;
        int selected = view.Selected;
        // The ball is reselected so its line list no longer shows the removed line.
        if (Edit("Removed the line.", () => BreedEdits.Disconnect(model, l))) SelectBall(selected, true);
    }

    /// <summary>Puts a texture on the selected ball, and on every ball like it when that box is ticked.</summary>
    public void SetSelectedTexture(int texture) => SetSelectedTexture(texture, allLikeIt.IsChecked == true);

    /// <summary>Puts a picture on the shown ball, and if asked, on every ball that looks like it (the same colour and picture).</summary>
    public void SetSelectedTexture(int texture, bool everyBallLikeIt)
    {
        // With no ball selected, or the texture already in place, nothing happens.
        if (view.Selected < 0) return;
        var first = model.Balls[view.Selected];
        int index = first.Index;
        if (first.Texture == texture) return;
        // Targets are taken before any change: every visible ball sharing the selected ball's
        // current texture and colour, the selected ball itself when visible, or just the selected
        // ball.
        var targets = everyBallLikeIt
            ? model.Balls.Where((x) => x.Visible && x.Texture == first.Texture && x.Color == first.Color).Select((x) => x.Index).ToList()
            : new List<int> { index };
        // A group of balls is reported as a count, for example "3 balls", and a single ball by
        // name.
        string who = targets.Count > 1 ? $"{targets.Count} balls" : BallName(index);
        if (Edit(texture < 0 ? who + ": plain colour now." : "Textured " + who + ".", () =>
        {
            foreach (int i in targets) BreedEdits.SetTexture(model, model.Balls[i], texture);
        })) SelectBall(index, true);
    }

    /// <summary>Adds a picture to the breed, and lists it in the Textures block. Returns its number, or -1.</summary>
    public int AddTexture(string gamePath, bool single)
    {
        // Filled in by the edit; it stays -1 if the edit throws.
        int index = -1;
        // index stays -1 if the edit throws.
        Edit("Added " + Path.GetFileNameWithoutExtension(gamePath) + " to this breed's textures.", () =>
            index = BreedEdits.AddTexture(model, gamePath, single));
        return index;
    }

    private void ChooseTexture()
    {
        // A texture is only added in order to put it on a ball, so a selection is needed first.
        if (view.Selected < 0) { status.Text = "Select a ball first."; return; }
        var dlg = new TextureDialog(skel) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Chosen == null) return;
        // Single comes from the dialog and marks a texture tinted with the ball colour, as
        // FillTextures labels it.
        int i = AddTexture(dlg.Chosen, dlg.Single);
        if (i >= 0) SetSelectedTexture(i);
    }

    /// <summary>Takes the breed text as typed and shows it in the preview.</summary>
    private void ApplyText()
    {
        // The box's \r\n line ends are turned back into \n, the form the model keeps, before
        // parsing.
        var fresh = Lnz.Parse(lnzBox.Text.Replace("\r\n", "\n"));
        Edit("Applied the text.", () =>
        {
            // As in UseTricks, the sections are replaced in place and the body is posed again from
            // the new text.
            model.Lnz.Text = fresh.Text; model.Lnz.Sections.Clear(); model.Lnz.Sections.AddRange(fresh.Sections);
            model.Pose();
        });
    }

    // ---- The pot of paint on each ball, like the game's Custom Creature screen ----

    /// <summary>Opens the palette under the swatch; clicking a colour puts its number in the box.</summary>
    private void PickColour(TextBox target, Border sw, Action apply)
    {
        // Colours belong to a ball, so the picker does not open without one.
        if (view.Selected < 0) return;
        // StaysOpen false closes the popup on a click elsewhere.
        var pop = new Popup { PlacementTarget = sw, Placement = PlacementMode.Bottom, StaysOpen = false };
        // The grid is 16 by 16, one cell for each of the 256 palette entries.
        var grid = new UniformGrid { Columns = 16, Rows = 16, Width = 320, Height = 320, Background = Brushes.Black };
        for (int i = 0; i < 256; i++)
        {
            // The loop variable is copied so that each cell's handler sees its own number.
            int idx = i;
            var cell = new Border { Background = new SolidColorBrush(skel.Palette[i]), Margin = new Thickness(1), ToolTip = "Colour " + i, Cursor = Cursors.Hand };
            // Setting the text also starts the box's debounce timer, and apply runs at once. When
            // the timer fires later it finds no difference and does nothing.
            cell.MouseLeftButtonDown += (_, _) => { target.Text = idx.ToString(); pop.IsOpen = false; apply(); };
            grid.Children.Add(cell);
        }
        pop.Child = grid;
        pop.IsOpen = true;
    }

    // ---- Saving ----

    public bool Save()
    {
        // Original breeds cannot be saved over; the method reports this and returns false.
        if (stock) { status.Text = "The original breeds are kept as they are: use Save as new breed."; return false; }
        try
        {
            // The breed text and name are written first. Textures, info and tricks are then added
            // to the same file.
            BreedFiles.Write(model.Path, model.Code, model.Lnz.Text, nameBox.Text);
            // Pack the textures the breed uses into its file.
            int moved = BreedTextures.EmbedUsed(model.Path, model.Lnz.TextureList().Select((t) => t.Path));
            string infoNote = infoTab?.Write(model.Path, model.Code) ?? "";
            infoTab?.Saved(model.Path);
            string movedNote = moved > 0 ? $" (with {moved} texture{(moved == 1 ? "" : "s")} packed into the breed file)" : "";
            infoNote += movedNote;
            // Tricks are written last, and the hatched pet gets them too.
            infoNote += WriteTricks(model.Path, updatePet: true);
            pendingTricks = null;
            // Dirty is cleared only after every write. An exception before this point keeps the
            // breed dirty and reports the failure.
            Dirty = false;
            status.Text = "Saved " + nameBox.Text.Trim() + infoNote + ". Press Play in the launcher to see it in the game.";
            // A breed the game has turned into a pet carries its own colours and picture
            // from the hatching. Offer to bring the pet up to date: without this the
            // editor's changes (and any ball added or removed) only show up on new eggs.
            if (BreedFiles.PetSave(breed.Folder, model.Code) != null)
            {
                // The pet's own name is used when it has one; otherwise "the hatched" and the
                // breed name.
                string pet = string.IsNullOrEmpty(breed.PetName) ? "the hatched " + nameBox.Text.Trim() : breed.PetName;
                // The question defaults to Yes. The look is updated only on Yes and when
                // UpdatePetLook succeeds, which then replaces the status text.
                if ((AutoAnswerPetUpdate ?? MessageBox.Show(this,
                    pet + " has already hatched. The game keeps the colours and textures a pet had when it hatched, so it will not show these changes (and changes to the ball list can put its old colours on the wrong balls).\n\nUpdate " + pet + " to the new look? It keeps everything it has learned.",
                    "Update the hatched pet?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes)) == MessageBoxResult.Yes
                    && BreedFiles.UpdatePetLook(breed.Folder, model))
                    status.Text = $"Saved {nameBox.Text.Trim()} and updated {pet} to the new look.";
            }
            return true;
        }
        catch (Exception ex) { status.Text = "Could not save: " + ex.Message; return false; }
    }

    public string? SaveAsNew()
    {
        try
        {
            // The copy gets the file-name box's value as its file name. A blank breed name falls
            // back to that file name.
            string dir = BreedFiles.Duplicate(breed.Folder, fileBox.Text, string.IsNullOrWhiteSpace(nameBox.Text) ? fileBox.Text : nameBox.Text,
                model.Code, model.Lnz.Text);
            // The new file is the new folder's name plus .ODD inside that folder. Info and tricks
            // go into it, and no pet is touched.
            infoTab?.Write(Path.Combine(dir, Path.GetFileName(dir) + ".ODD"), model.Code);
            WriteTricks(Path.Combine(dir, Path.GetFileName(dir) + ".ODD"), updatePet: false);
            Dirty = false;
            status.Text = $"Saved {nameBox.Text.Trim()} as {Path.GetFileName(dir)}. It is in the egg carton now.";
            // The next suggestion is derived from the name just used, so pressing the button again
            // does not reuse it.
            fileBox.Text = BreedFiles.SuggestFile(Path.GetFileName(dir));
            return dir;
        }
        catch (Exception ex) { status.Text = "Could not save: " + ex.Message; return null; }
    }

    /// <summary>For testing: the breed being edited.</summary>
    public BreedModel Model => model;

    /// <summary>For testing: type a name without touching the launcher list.</summary>
    public void SetName(string name) => nameBox.Text = name;

    /// <summary>For testing: turn and zoom the preview to a known state.</summary>
    public void SetView(double yaw, double tilt, double zoomMul = 1)
    {
        // The preview is set directly, without any clamping. The canvas redraws when
        // InvalidateVisual is called.
        view.Yaw = yaw; view.Tilt = tilt; view.ZoomMul = zoomMul;
        view.InvalidateVisual();
    }

    /// <summary>For testing: set the ball colour as if typed.</summary>
    public void SetSelectedColour(int c) { colorBox.Text = c.ToString(); ApplyFields(); }

    /// <summary>For testing: set the ball size as if typed.</summary>
    public void SetSelectedSize(int s) { sizeBox.Text = s.ToString(); ApplyFields(); }

    /// <summary>For testing: show the removed balls.</summary>
    public void ShowRemoved(bool on) => showRemoved.IsChecked = on;

    /// <summary>For testing: pick a texture from the game's art folder by name.</summary>
    public string TestPickGameTexture(string name)
    {
        // Only game art entries, those with a string Tag, are searched, by file name without
        // extension and ignoring case.
        var item = textureBox.Items.Cast<ComboBoxItem>().FirstOrDefault((i) => i.Tag is string p &&
            Path.GetFileNameWithoutExtension(p).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (item == null) return "not in the list";
        // Selecting the item fires the texture handler, which queues AddTexture. The count
        // returned is the count before that runs.
        textureBox.SelectedItem = item;
        return textureBox.Items.Count + " entries";
    }

    /// <summary>For testing: how many entries the texture box has.</summary>
    public int TextureEntries => textureBox.Items.Count;

    /// <summary>For testing: take another breed's tricks, and show the result.</summary>
    public string TestTricks(string donorFile, string shot)
    {
        // Tab 2 is Tricks. First throws if no donor has that file name.
        tabs.SelectedIndex = 2;
        var item = tricksBox.Items.Cast<ComboBoxItem>().First((i) => ((Breed)i.Tag).FileName == donorFile);
        tricksBox.SelectedItem = item;
        string result = UseTricks((Breed)item.Tag) ?? "failed";
        UpdateLayout();
        Snapshot(shot);
        return result;
    }

    /// <summary>For testing: dress the body in another breed's costume prop, and show the result.</summary>
    public void TestShowProp(int group, string shot)
    {
        tabs.SelectedIndex = 0;
        // Selecting the entry fires the prop handler. A group not in the list leaves no selection,
        // and the handler then ignores it.
        propBox.SelectedItem = propBox.Items.Cast<ComboBoxItem>().FirstOrDefault((i) => (int)i.Tag == group);
        UpdateLayout();
        Snapshot(shot);
    }

    /// <summary>For testing: use a picture file on the egg, as the Browse button does.</summary>
    public void TestEggPicture(string file)
    {
        // Tab 1 is Info & egg; the view is scrolled to the end after layout.
        infoTab!.UsePicture(file);
        tabs.SelectedIndex = 1;
        UpdateLayout();
        (infoTab!.Root as ScrollViewer)?.ScrollToEnd();
    }

    /// <summary>
    /// Fills the info tab through its own test hook and shows tab 1.
    /// </summary>
    public void TestInfo(string info, string notes, string hints, string eggBreed)
    {
        infoTab!.Test(info, notes, hints, eggBreed);
        tabs.SelectedIndex = 1;
    }

    /// <summary>For testing: type into one of the number boxes ("size", "outline", "colour", "x", "y" or "z"), the way a person at the keyboard does.</summary>
    public void Type(string field, string text)
    {
        // Any other field name throws an ArgumentException.
        var box = field switch
        {
            "size" => sizeBox, "outline" => outlineBox, "colour" => colorBox,
            "x" => xBox, "y" => yBox, "z" => zBox, _ => throw new ArgumentException(field),
        };
        // The box is focused first so Put treats it like a box being typed in. The edit then lands
        // when the timer fires, on Enter or on focus loss, not at once.
        box.Focus();
        box.Text = text;   // fires the change handler, same as typing
    }

    /// <summary>
    /// The status line's current text.
    /// </summary>
    public string Status => status.Text;

    /// <summary>This screen as it is now, for testing.</summary>
    public void Snapshot(string png)
    {
        // Layout is updated first so the actual sizes reflect the current state.
        UpdateLayout();
        var element = (FrameworkElement)Content;
        // The bitmap is 28 px larger than the content, giving a 14 px border on each side at 96
        // dpi.
        var bmp = new RenderTargetBitmap((int)element.ActualWidth + 28, (int)element.ActualHeight + 28, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // The window background is painted first because the visual brush only copies the
            // content, not the window behind it.
            dc.DrawRectangle(Background, null, new Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight));
            dc.DrawRectangle(new VisualBrush(element), null, new Rect(14, 14, element.ActualWidth, element.ActualHeight));
        }
        bmp.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var f = File.Create(png);
        enc.Save(f);
    }

    /// <summary>
    /// A plain three-number vector used for the view axes.
    /// </summary>
    private record struct Vector3(double X, double Y, double Z);
}
