/*
 * Builds a scrolling WPF panel for editing a breed's INF, DEF and STB text resources, with a
 * gallery of the egg pictures of every listed breed. The constructor loads the original texts
 * while the loading flag is set, so only later edits reach the markDirty callback. The egg choice
 * is held either as eggFrom (another breed's folder to copy from) or as customEgg (built from a
 * picture over a basis egg). Write compares the normalised text against the stored originals and
 * replaces only the resources that changed, unless the target file lies outside the breed's
 * folder, in which case it writes all of them. Saved then takes the saved state as the new
 * baseline, but only for the breed's own file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace OddLauncher
{
    /// <summary>
    /// Edits the text on an Oddball's information card (the INF entry): the description,
    /// the notes template (DEF), the playpen hints (STB) and the egg the breed uses.
    /// </summary>
    public sealed class InfoTab
    {
        /// <summary>
        /// The scroll viewer built by the constructor, for the caller to host.
        /// </summary>
        public UIElement Root { get; }

        readonly TextBox info = new TextBox(), notes = new TextBox(), hints = new TextBox();
        readonly WrapPanel eggs = new WrapPanel();
        readonly TextBlock eggNote = new TextBlock();
        readonly WrapPanel eggFrames = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        static readonly Brush Fg = Brushes.White, Dim = new SolidColorBrush(Color.FromRgb(201, 184, 240)),
                              Panel = new SolidColorBrush(Color.FromRgb(58, 39, 102));
        /// <summary>
        /// Called on every user edit and every egg choice so the owner knows there is something to
        /// save.
        /// </summary>
        readonly Action markDirty;
        readonly Color[] palette;
        readonly Breed breed;
        /// <summary>
        /// eggFrom is the folder of another breed whose egg is copied on save, and null keeps the
        /// breed's own egg; ownEggKey is this breed's egg key, used to mark its tile as current.
        /// </summary>
        string eggFrom, ownEggKey;
        Egg customEgg;
        /// <summary>
        /// Baselines that Write compares against; Saved replaces them after a save.
        /// </summary>
        string originalInfo, originalNotes, originalHints;
        bool loading;

        public InfoTab(Breed b, BreedModel m, Action dirty)
        {
            breed = b; palette = m.Skel.Palette; markDirty = dirty;
            loading = true;  // setting the text below must not count as a change to save
            // A missing resource reads as null and becomes an empty string, so the comparisons
            // never see null.
            originalInfo = BreedText.Read(m.FileData, m.Resources, "INF", m.Code) ?? "";
            originalNotes = BreedText.Read(m.FileData, m.Resources, "DEF", m.Code) ?? "";
            // The hints are held one per line, joined with CRLF, which matches how Saved rebuilds
            // this baseline.
            originalHints = string.Join("\r\n", BreedText.Hints(BreedText.Read(m.FileData, m.Resources, "STB", m.Code)));
            // CRLF is first folded to LF so existing pairs are not doubled, then every LF becomes
            // CRLF for the TextBox; "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc".
            info.Text = originalInfo.Replace("\r\n", "\n").Replace("\n", "\r\n");
            notes.Text = originalNotes.Replace("\r\n", "\n").Replace("\n", "\r\n");
            hints.Text = originalHints;
            loading = false;

            TextBlock L(string s) => new TextBlock { Text = s, Foreground = Dim,
                Margin = new Thickness(0, 8, 0, 3), TextWrapping = TextWrapping.Wrap };
            TextBox Box(TextBox t, double h) { t.Height = h; t.AcceptsReturn = true; t.TextWrapping = TextWrapping.Wrap;
                t.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                // Each box marks the tab dirty on change, except while the constructor is filling
                // it.
                t.TextChanged += (_, _) => { if (!loading) markDirty(); }; return t; }

            var s = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var p = new StackPanel { Margin = new Thickness(8) };
            p.Children.Add(L("Description and tips (the left box of the Oddball's info card)"));
            p.Children.Add(Box(info, 140));
            p.Children.Add(L("Notes template (what \"Type your notes here\" starts with)"));
            p.Children.Add(Box(notes, 110));
            p.Children.Add(L("Playpen hints (shown in the bar at the bottom of the playpen; one per line)"));
            p.Children.Add(Box(hints, 90));

            p.Children.Add(L("Egg (click one to use it for this breed, or make one from a picture)"));
            eggs.Margin = new Thickness(0, 2, 0, 0);
            p.Children.Add(eggs);
            var add = new Button { Content = "Add new egg design...", Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = HorizontalAlignment.Left, ToolTip = "Pick a picture (PNG works best, with a see-through background). It is wrapped onto every frame of the egg selected above: in the carton, held, wobbling, and the shell opening when it is dropped." };
            add.Click += (_, _) => ChoosePicture();
            var addRow = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(add, Dock.Left);
            add.VerticalAlignment = VerticalAlignment.Center;
            addRow.Children.Add(add);
            addRow.Children.Add(new TextBlock { Foreground = Dim, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), TextWrapping = TextWrapping.Wrap,
                Text = "Recommended: a PNG of an upside-down egg, about 150 × 200 pixels (3:4), on a see-through background. In the game it is shown at about 38 × 50." });
            p.Children.Add(addRow);
            // The preview sits on a panel-coloured box, so transparent parts still read as an egg.
            p.Children.Add(eggFrames);
            eggNote.Foreground = Dim; eggNote.TextWrapping = TextWrapping.Wrap; eggNote.Margin = new Thickness(0, 4, 0, 0);
            p.Children.Add(eggNote);

            s.Content = p;
            Root = s;
            // FillEggs runs last, after every panel it fills has been added to the layout.
            FillEggs(ownEggKey = BreedText.EggKey(m.Path));
        }

        void ChoosePicture()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Pick a picture for the egg",
                Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*" };
            // ShowDialog returns a nullable bool, so a cancel or a null result both leave things
            // unchanged.
            if (dlg.ShowDialog() != true) return;
            try { UsePicture(dlg.FileName); }
            catch (Exception ex) { MessageBox.Show("Could not make an egg from that picture: " + ex.Message, "Add new egg design"); }
        }

        /// <summary>Make the visible egg from a picture (also used by the test file).</summary>
        public void UsePicture(string file)
        {
            // The basis is the first .odd in the picked breed's folder, or in this breed's folder
            // when none is picked; First throws when the folder has no .odd, which ChoosePicture
            // reports.
            Egg basis = Egg.Read(Directory.GetFiles(eggFrom ?? breed.Folder, "*.odd").First());
            // eggFrom is left as it is, but Write checks customEgg first, so the picture egg wins.
            customEgg = Egg.FromPicture(file, basis, palette);
            markDirty();
            FillEggs(ownEggKey);
            eggNote.Text = "This breed will use an egg made from " + Path.GetFileName(file) + " once you save. Above: in the carton, held, opening when dropped, and wobbling.";
        }

        /// <summary>Lists every breed's egg to choose from, and the frames of an egg made from a picture.</summary>
        void FillEggs(string currentKey)
        {
            // The gallery is rebuilt from scratch on each call.
            eggs.Children.Clear(); eggFrames.Children.Clear();
            string currentName = null;
            if (customEgg != null)
            {
                // Show the new egg as the current choice.
                BitmapSource pic = customEgg.Picture(0, palette, 3);
                var inCarton = new StackPanel();
                inCarton.Children.Add(new Image { Source = pic, Width = pic.PixelWidth, Height = pic.PixelHeight, HorizontalAlignment = HorizontalAlignment.Center });
                inCarton.Children.Add(new TextBlock { Text = "Your picture", Foreground = Fg, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
                eggs.Children.Add(new Border { Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(4), BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Gold /* it is the current choice */, Background = Panel, Child = inCarton });
                // And a few of its frames below.
                foreach (int f in new[] { 0, 1, 3, 4, 5, 20, 24 })
                {
                    BitmapSource pf = customEgg.Picture(f, palette, 2);
                    // Frames for which Picture returns null are skipped.
                    if (pf != null) eggFrames.Children.Add(new Border { Background = Panel, Margin = new Thickness(0, 0, 4, 4),
                        Padding = new Thickness(3), VerticalAlignment = VerticalAlignment.Bottom,
                        Child = new Image { Source = pf, Width = pf.PixelWidth, Height = pf.PixelHeight } });
                }
            }
            // One clickable tile per listed breed; breeds with no .odd file, or whose egg picture
            // fails to load or is null, get no tile.
            foreach (var other in BreedStore.List())
            {
                string oddName = Directory.GetFiles(other.Folder, "*.odd").FirstOrDefault();
                if (oddName == null) continue;
                BitmapSource pic = null; string key = null;
                try { pic = BreedText.EggPicture(oddName, palette, 3); key = BreedText.EggKey(oddName); } catch { }
                if (pic == null) continue;
                // With a custom egg no tile is gold; with eggFrom set, only that folder's tile;
                // otherwise only this breed's own tile, and only when its key equals currentKey.
                bool picked = customEgg == null && (eggFrom != null ? other.Folder == eggFrom : key == currentKey && other.Folder == breed.Folder);
                // Remembers the first other breed sharing the current egg key, for the "same egg
                // as" note.
                if (eggFrom == null && key == currentKey && currentName == null && other.Folder != breed.Folder) currentName = other.Title;
                var tile = new Border { Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(4), Cursor = Cursors.Hand,
                    BorderThickness = new Thickness(2), BorderBrush = picked ? Brushes.Gold : Brushes.Transparent,
                    Background = Panel, ToolTip = other.Title + "'s egg", Child = new StackPanel
                    {
                        Children = { new Image { Source = pic, Width = pic.PixelWidth, Height = pic.PixelHeight,
                                HorizontalAlignment = HorizontalAlignment.Center },
                            new TextBlock { Text = other.Title, Foreground = Fg, FontSize = 11,
                                HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 80, TextTrimming = TextTrimming.CharacterEllipsis } }
                    }
                };
                string chosen = other.Folder, chosenName = other.Title;
                tile.MouseLeftButtonUp += (_, _) =>
                {
                    // Clicking the breed's own tile clears eggFrom, and any click drops a picture
                    // egg.
                    eggFrom = chosen == breed.Folder ? null : chosen; // its own egg -> nothing to copy
                    customEgg = null;
                    // The tab is marked dirty even when the own egg is kept.
                    markDirty(); FillEggs(currentKey);
                    eggNote.Text = eggFrom == null ? "Keeping this breed's own egg."
                        : "This breed will use " + chosenName + "'s egg once you save.";
                };
                eggs.Children.Add(tile);
            }
            // The note is filled only when empty, so messages set by a click or by UsePicture
            // stay.
            if (eggFrom == null && eggNote.Text.Length == 0)
                eggNote.Text = currentName != null ? "This breed currently uses the same egg as " + currentName + "." : "";
        }

        /// <summary>Writes the edited text into the open file. Returns what changed, for the status bar.</summary>
        public string Write(string odd, string code)
        {
            var changed = new List<string>();
            // A target in another folder is a copy, so every text resource is written to it
            // whether or not it was edited.
            bool copy = IsCopy(odd);
            if (Norm(info.Text) != Norm(originalInfo) || copy)
            { NeWriter.Replace(odd, "INF", code, BreedText.Bytes(info.Text)); changed.Add("description"); }
            if (Norm(notes.Text) != Norm(originalNotes) || copy)
            { NeWriter.Replace(odd, "DEF", code, BreedText.Bytes(notes.Text)); changed.Add("notes"); }
            // Carriage returns are removed, each line is trimmed and blank lines are dropped: "  a
            // \r\n\r\nb" becomes ["a", "b"], compared as "a\nb".
            var lines = hints.Text.Replace("\r", "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (Norm(string.Join("\n", lines)) != Norm(originalHints) || copy)
            { NeWriter.Replace(odd, "STB", code, BreedText.Bytes(BreedText.HintsText(lines))); changed.Add("hints"); }
            // A picture egg takes precedence over a copied one.
            if (customEgg != null) { customEgg.WriteTo(odd, code); changed.Add("egg"); }
            else if (eggFrom != null)
            { BreedText.CopyEgg(Directory.GetFiles(eggFrom, "*.odd").First(), odd, code); changed.Add("egg"); }
            // For example, a changed description and egg give " (description, egg)", and no
            // changes give "".
            return changed.Count == 0 ? "" : " (" + string.Join(", ", changed) + ")";
        }

        public void Saved(string odd)
        {
            // A copy's save leaves the baselines and the egg choice of this breed unchanged.
            if (IsCopy(odd)) return; // the source list is untouched; the copy keeps the text it was given
            originalInfo = info.Text; originalNotes = notes.Text;
            // Cleaned the same way Write cleans the hints, so an unchanged box compares equal on
            // the next save.
            originalHints = string.Join("\r\n", hints.Text.Replace("\r", "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0));
            // The chosen egg is now in the file, so the choice is cleared and the gallery is
            // redrawn from the saved file's egg key.
            if (eggFrom != null || customEgg != null) { eggFrom = null; customEgg = null; eggNote.Text = ""; FillEggs(BreedText.EggKey(odd)); }
        }

        /// <summary>The test file can type things in instead of acting them out.</summary>
        public void Test(string i, string n, string h, string eggBreed)
        {
            // loading is false here, so these assignments fire TextChanged and mark the tab dirty.
            info.Text = i; notes.Text = n; hints.Text = h;
            // The breed is matched by FileName; an unknown name leaves the egg choice as it is.
            var b = BreedStore.List().FirstOrDefault(x => x.FileName == eggBreed);
            if (b != null) { eggFrom = b.Folder; markDirty(); FillEggs(null); }
        }


        /// <summary>
        /// The directory of the target path is compared with the breed's folder, ignoring case.
        /// </summary>
        bool IsCopy(string odd) => !Path.GetDirectoryName(odd).Equals(breed.Folder, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Null counts as empty, CRLF becomes LF, and trailing whitespace is dropped, so "a\r\n"
        /// equals "a".
        /// </summary>
        static string Norm(string s) => (s ?? "").Replace("\r\n", "\n").TrimEnd();
    }
}
