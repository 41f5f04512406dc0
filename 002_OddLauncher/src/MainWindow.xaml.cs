/*
 * Runs the launcher's main window. On start-up it finds the game data through BreedStore, shows
 * SetupWindow when a runnable game folder has to be built first, and then fills the screen picker
 * and the breed list. If a required step fails, the window closes itself. The constructor then
 * reads a series of environment variables that drive snapshot and self-test runs; each run writes
 * its results or its exception text to a file, and under the self-test switch the window closes at
 * the end. In normal use the buttons act on the breed selected in BreedList through BreedStore,
 * BreedFiles and EditorWindow, and the breed-changing handlers refuse to act while the process
 * held in the game field is alive. OnPlay starts the game executable with environment variables
 * for its folder, crash log, chosen screen and Settings, and its Exited handler posts back to the
 * dispatcher to refresh the list.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace OddLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// The last game process started, or null before the first Play. GameRunning reads it so that
    /// Play and the breed-changing handlers can refuse while it is alive. It is replaced on each
    /// successful start and never cleared.
    /// </summary>
    Process? game;
    /// <summary>
    /// True only while FillMonitors rebuilds the screen list. Setting ItemsSource and SelectedItem
    /// there raises SelectionChanged, and this flag makes OnMonitorChanged ignore those events
    /// instead of saving them as the user's choice.
    /// </summary>
    bool fillingMonitors;

    /// <summary>
    /// Order matters here. The game files are located and, if needed, built before GameExe is
    /// checked and before the lists are filled. Each early exit calls Close and returns, so the
    /// rest of start-up never runs against missing data.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // If Locate fails there is no data folder to work from, so the launcher shows the error
        // and closes before touching either list.
        if (!BreedStore.Locate())
        {
            MessageBox.Show(
                "Could not find the game files: the Data folder that came with Oddballz.exe should be next to it.",
                "Oddballz Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
        }

        // Setup runs only when BreedStore builds its own game, and then only when the game files
        // are absent or SetupWindow.UpToDate is false. The constructor argument tells the dialog
        // whether this is a first build.
        if (BreedStore.BuildsOwnGame
            && (!BreedStore.HasGameFiles || !SetupWindow.UpToDate()))
        {
            // First run, or the game engine changed: build a runnable game folder from the
            // user's own Oddballz.exe.
            var setup = new SetupWindow(!BreedStore.HasGameFiles);
            // ODDLAUNCHER_SETUPTEST lets setup run unattended. Its value is split on ';': the
            // first part becomes AutoSource and an optional second part becomes SnapFile. For
            // example "a;b" gives AutoSource "a" and SnapFile "b", while "a" alone leaves SnapFile
            // null.
            var auto = Environment.GetEnvironmentVariable("ODDLAUNCHER_SETUPTEST");
            if (auto != null)
            {
                var p = auto.Split(';');
                setup.AutoSource = p[0];
                setup.SnapFile = p.Length > 1 ? p[1] : null;
            }
            // Owner is intentionally left unset for this one dialog, so it shows on its own
            // in the taskbar.
            if (!setup.ShowDialog().GetValueOrDefault())
            {
                // ShowDialog returning false or null means setup did not finish, so the launcher
                // closes rather than run without a game.
                Close();
                return;
            }
        }

        // GameExe can be absent even after setup. The window stays usable for managing breeds, but
        // Play is disabled and the subtitle names the missing file.
        if (!System.IO.File.Exists(BreedStore.GameExe))
        {
            PlayButton.IsEnabled = false;
            SubTitle.Text = "The game engine is missing (Data\\Engine\\OddballzGame.exe).";
        }

        // Both lists are filled before the test hooks below run. Refresh also sets the breed
        // buttons through OnSelection.
        FillMonitors();
        Refresh();

        // Visual check: screenshot the window's CONTENT only. CopyFromScreen would also capture
        // whatever other application happens to be drawn at that spot.
        if (Environment.GetEnvironmentVariable("ODDLAUNCHER_SNAP") is { } snap)
        {
            // The capture waits for ContentRendered because ActualWidth and ActualHeight are still
            // zero before the first layout and render.
            ContentRendered += (_, _) =>
            {
                // At 96 dpi one bitmap pixel maps to one WPF unit. Pbgra32 is the pixel format
                // RenderTargetBitmap works with.
                var bmp = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render((Visual)Content);
                using (var f = System.IO.File.Create(snap))
                {
                    var e = new PngBitmapEncoder();
                    e.Frames.Add(BitmapFrame.Create(bmp));
                    e.Save(f);
                }
                // A sidecar file named after the snapshot plus ".txt" lists each screen Monitors
                // reports as device and label. It then adds the device chosen in the picker, which
                // comes out empty when nothing is selected.
                System.IO.File.WriteAllText(snap + ".txt",
                    string.Join("\r\n", Monitors.List().Select(m => m.Device + " " + m.Label))
                    + "\r\nchosen: " + (MonitorBox.SelectedItem as Monitor)?.Device);

                // With ODDLAUNCHER_SNAPOPTIONS also set, the options dialog is shown modally over
                // this window before closing. False is passed where OnOptions passes GameRunning.
                if (Environment.GetEnvironmentVariable("ODDLAUNCHER_SNAPOPTIONS") != null)
                {
                    new OptionsDialog(false) { Owner = this }.ShowDialog();
                }

                // The snapshot run always ends by closing the launcher, after the optional options
                // dialog has been dismissed.
                Close();
            };
        }

        // Self-test: build the sample breed and list the breeds, then exit.
        if (Environment.GetEnvironmentVariable("ODDLAUNCHER_SELFTEST") == "1")
        {
            // ODDLAUNCHER_RENDER is "folder;prefix". The breed is loaded from
            // Eggz\folder\folder.ODD with the game's skeleton. Three views are written as
            // prefix_front.png, prefix_side.png and prefix_34.png, followed by prefix.txt and
            // prefix_all.txt.
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_RENDER") is { } rr)
            {
                try
                {
                    var rp = rr.Split(';');
                    var rsk = Skeleton.Load(BreedStore.GameDir);
                    var rb = BreedModel.Load(
                        System.IO.Path.Combine(BreedStore.Eggz, rp[0], rp[0] + ".ODD"), rsk);
                    // The front view passes 0 where the side view passes Math.PI / 2 and the third
                    // view passes 0.6, with the same 520 by 520 size for all three.
                    BallRenderer.SavePng(rb, rp[1] + "_front.png", 0, 0, 520, 520);
                    BallRenderer.SavePng(rb, rp[1] + "_side.png", Math.PI / 2, 0, 520, 520);
                    BallRenderer.SavePng(rb, rp[1] + "_34.png", 0.6, 0.15, 520, 520);
                    // The summary keeps at most 30 balls that are not Omitted, largest Size first.
                    // The _all dump that follows divides each position by PetScale and prints Base
                    // only for Added balls, and -1 for the rest.
                    var nl = Environment.NewLine;
                    System.IO.File.WriteAllText(rp[1] + ".txt",
                        $"{rb.BreedName} code {rb.Code}: {rb.Balls.Count} balls, {rb.Lines.Count} lines, "
                        + $"pet scale {rb.PetScale:0.00}, ball scale {rb.BallScale:0.00}" + nl
                        + string.Join(nl, rb.Balls.Where(x => !x.Omitted)
                            .OrderByDescending(x => x.Size).Take(30)
                            .Select(x => $"{x.Index} {x.Name} col {x.Color} tex {x.Texture} size {x.Size:0} at {x.X:0},{x.Y:0},{x.Z:0}")));

                    // A full dump of every row, annotated, so edits can be checked against truth.
                    System.IO.File.WriteAllLines(rp[1] + "_all.txt",
                        rb.Balls.Select(x => $"{x.Index}\t{x.Name}\t{(x.Omitted ? "omitted" : x.Hidden ? "hidden" : "")}"
                            + $"\t{x.X / rb.PetScale:0}\t{x.Y / rb.PetScale:0}\t{x.Z / rb.PetScale:0}"
                            + $"\tbase {(x.Added ? x.Base : -1)}"));
                }
                catch (Exception ex)
                {
                    // On any failure the exception text replaces prefix.txt. The variable is split
                    // again because rp only exists inside the try block.
                    System.IO.File.WriteAllText(rr.Split(';')[1] + ".txt", ex.ToString());
                }
            }

            // Editing action test: change the belly, render it, save a grown copy and read it back.
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_EDITTEST") is { } et)
            {
                // ODDLAUNCHER_EDITTEST is "folder;scratch;prefix". It is split outside the try so
                // that the catch can still name prefix_edit.txt.
                var ep = et.Split(';');
                try
                {
                    var esk = Skeleton.Load(BreedStore.GameDir);
                    var ePath = System.IO.Path.Combine(BreedStore.Eggz, ep[0], ep[0] + ".ODD");
                    var eb = BreedModel.Load(ePath, esk);
                    var log = new System.Collections.Generic.List<string>();
                    const int iBelly = 2;
                    // Columns 0 and 5 of row iBelly in the Ballz Info section are logged as colour
                    // and size difference. The same two columns are then changed.
                    var before = eb.Lnz.Rows("Ballz Info")[iBelly];
                    log.Add($"belly before: colour {before[0]} size diff {before[5]}");
                    // The return values of both SetValue calls are logged as given, and the size
                    // column is raised by 40 over its old value. Pose runs after the edits and
                    // before rendering, so the picture reflects them.
                    log.Add("set colour: " + eb.Lnz.SetValue("Ballz Info", iBelly, 0, 105)
                        + ", set size: " + eb.Lnz.SetValue("Ballz Info", iBelly, 5, before[5] + 40));
                    eb.Pose();
                    BallRenderer.SavePng(eb, ep[2] + "_edited.png", 0.6, 0.15, 520, 520);

                    // Save to a temporary copy for a size-changing change, then read it back fresh.
                    var tmpDir = System.IO.Path.Combine(BreedStore.Eggz, ep[1]);
                    // The scratch copy lives under Eggz in a folder named by the second part.
                    // Copying with overwrite true means a rerun replaces the previous copy.
                    System.IO.Directory.CreateDirectory(tmpDir);
                    var tmp = System.IO.Path.Combine(tmpDir, ep[1] + ".ODD");
                    System.IO.File.Copy(ePath, tmp, true);
                    // Padding comments grow the resource past its old size, forcing a re-pack.
                    var padded = eb.Lnz.Text + "\r\n; padding to force the resource to grow\r\n"
                        + new string(';', 40000);
                    // Only the copy is rewritten, with the breed's code as the resource id. Latin1
                    // gives one byte per character, so the 40000 semicolons add that many bytes,
                    // and the original stays untouched for the size comparison below.
                    NeWriter.Replace(tmp, "LNZ", eb.Code, System.Text.Encoding.Latin1.GetBytes(padded));
                    // A fresh load of the copy shows what actually reached the disk, not what the
                    // in-memory model holds.
                    var reloaded = BreedModel.Load(tmp, esk);
                    var row = reloaded.Lnz.Rows("Ballz Info")[iBelly];
                    // NeFile.BreedName is read from the re-packed copy to show its tag still reads
                    // after the resource table changed.
                    log.Add($"reloaded from saved file: colour {row[0]} size diff {row[5]}, text length {reloaded.Lnz.Text.Length}, tag still reads '{NeFile.BreedName(tmp)}'");
                    log.Add($"file size {new System.IO.FileInfo(ePath).Length} -> {new System.IO.FileInfo(tmp).Length}");
                    System.IO.File.WriteAllLines(ep[2] + "_edit.txt", log);
                }
                catch (Exception ex)
                {
                    // A failure anywhere replaces the log with the exception text in the same
                    // prefix_edit.txt.
                    System.IO.File.WriteAllText(ep[2] + "_edit.txt", ex.ToString());
                }
            }

            // Further self-test hooks, each switched on by its own variable:
            //   ODDLAUNCHER_EDITOROPEN   breed folder name: open its editor and close it
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_EDITOROPEN") is { } eo)
            {
                // The result goes to launcher_editoropen.txt in Root either way. First throws when
                // no breed has that folder name, and the catch records that.
                var outFile = System.IO.Path.Combine(BreedStore.Root, "launcher_editoropen.txt");
                try
                {
                    var breed = BreedStore.List().First(x => x.FileName == eo);
                    // Show, UpdateLayout and Close run a full layout pass, so errors raised while
                    // building the editor's content end up in the catch.
                    var win = new EditorWindow(breed);
                    win.Show();
                    win.UpdateLayout();
                    win.Close();
                    System.IO.File.WriteAllText(outFile, "editor window opened and closed for " + breed.Title);
                }
                catch (Exception ex)
                {
                    System.IO.File.WriteAllText(outFile, ex.ToString());
                }
            }

            //   ODDLAUNCHER_RENAMETEXT   file;old;new: replace text across INF/DEF/STB and
            //                            save, then print the result
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_RENAMETEXT") is { } rn)
            {
                // ODDLAUNCHER_RENAMETEXT is "file;old;new". The log is written after the catch, so
                // tags handled before a failure still appear.
                var rp = rn.Split(';');
                var rlog = new System.Collections.Generic.List<string>();
                try
                {
                    var ocode = BreedFiles.CodeOf(rp[0]);
                    // The file is re-read for each tag because the previous Replace has rewritten
                    // it, so resource offsets come from the current file.
                    foreach (var tag in new[] { "INF", "DEF", "STB" })
                    {
                        var raw = System.IO.File.ReadAllBytes(rp[0]);
                        var text = BreedText.Read(raw, NeFile.Resources(raw), tag, ocode);
                        // A tag with no text is logged as missing, and the remaining tags are
                        // still handled.
                        if (text == null) { rlog.Add(tag + ": missing"); continue; }
                        // The upper-case form is replaced first, then the text as given. So "Ab"
                        // to "Cd" also turns "AB" into "CD". When old is already all upper case,
                        // the second pass finds nothing left to replace.
                        string nt = text.Replace(rp[1].ToUpperInvariant(), rp[2].ToUpperInvariant())
                                        .Replace(rp[1], rp[2]);
                        NeWriter.Replace(rp[0], tag, ocode, BreedText.Bytes(nt));
                        rlog.Add(tag + ":\r\n" + nt);
                    }
                }
                catch (Exception ex)
                {
                    rlog.Add(ex.ToString());
                }
                // The log is saved beside the breed file as file.rename.txt.
                System.IO.File.WriteAllLines(rp[0] + ".rename.txt", rlog);
            }

            //   ODDLAUNCHER_RENDERGROUPS   folder;groups;png: shows each group in turn and
            //                              renders it front and side
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_RENDERGROUPS") is { } rg)
            {
                // ODDLAUNCHER_RENDERGROUPS is "folder;groups;prefix", with the groups separated by
                // commas. For example "1,3" writes prefix_g1_front.png, prefix_g1_side.png,
                // prefix_g3_front.png and prefix_g3_side.png.
                var gp = rg.Split(';');
                try
                {
                    var gb = BreedModel.Load(
                        System.IO.Path.Combine(BreedStore.Eggz, gp[0], gp[0] + ".ODD"),
                        Skeleton.Load(BreedStore.GameDir));
                    foreach (var g in gp[1].Split(','))
                    {
                        // int.Parse throws on a value that is not a number, which ends the loop
                        // and writes prefix_error.txt. Pose follows ShowGroup so that each render
                        // reflects the group just set.
                        gb.ShowGroup = int.Parse(g);
                        gb.Pose();
                        BallRenderer.SavePng(gb, gp[2] + "_g" + g + "_front.png", 0, 0, 520, 520);
                        BallRenderer.SavePng(gb, gp[2] + "_g" + g + "_side.png",
                            Math.PI / 2, 0, 520, 520);
                    }
                }
                catch (Exception ex)
                {
                    System.IO.File.WriteAllText(gp[2] + "_error.txt", ex.ToString());
                }
            }

            //   ODDLAUNCHER_TRICKTEST   file;tag;log: runs the tricks test on that file
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_TRICKTEST") is { } tt)
            {
                // ODDLAUNCHER_TRICKTEST is "file;tag;log". The log path is the third part, written
                // whether or not the steps succeed.
                var tp = tt.Split(';');
                var tlog = new System.Collections.Generic.List<string>();
                try
                {
                    var raw = System.IO.File.ReadAllBytes(tp[0]);
                    var rs = NeFile.Resources(raw);
                    // The breed code is the id of the first TAG resource, and the LNZ resource
                    // with that id is cut out of the raw bytes with trailing NULs trimmed. First
                    // or the dictionary lookup throws if either resource is missing.
                    var otag = rs.Keys.First(k => k.Type == "TAG").Id;
                    var (ooff, oln) = rs[("LNZ", otag)];
                    var olnz = System.Text.Encoding.Latin1.GetString(raw, ooff, oln).TrimEnd('\0');
                    // Tricks.Make builds a plan from the file, its LNZ text, the tag and the
                    // literal "donor". The plan's LNZ text is written first with BreedFiles.Write,
                    // then Tricks.Write writes the plan to the same file under the same code.
                    var pl = Tricks.Make(tp[0], olnz, tp[1], "donor");
                    tlog.Add("plan: " + string.Join(", ", pl.Report));
                    BreedFiles.Write(tp[0], otag, pl.Lnz, null);
                    Tricks.Write(pl, tp[0], otag);
                    tlog.Add("written");
                }
                catch (Exception ex)
                {
                    tlog.Add(ex.ToString());
                }
                System.IO.File.WriteAllLines(tp[2], tlog);
            }

            //   ODDLAUNCHER_TRICKUI   code;transplantphrase;folder;outdir: a self-made file,
            //                         the egg window's options shown, a transplant used, saved
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_TRICKUI") is { } tu)
            {
                // ODDLAUNCHER_TRICKUI is "code;phrase;folder;outdir". The breed folder is named by
                // code and is duplicated from HONKER only when absent, so reruns reuse it.
                var tp = tu.Split(';');
                var tlog = new System.Collections.Generic.List<string>();
                try
                {
                    var breedDir = System.IO.Path.Combine(BreedStore.Eggz, tp[0]);
                    if (!System.IO.Directory.Exists(breedDir))
                    {
                        // Made from a copy of HONKER.
                        var honker = BreedStore.List().First(x => x.FileName == "HONKER");
                        BreedFiles.Duplicate(honker.Folder, tp[0], "Trick test",
                            BreedFiles.CodeOf(System.IO.Directory.GetFiles(honker.Folder, "*.odd").First()), null);
                    }
                    // A value of "-" skips the copy. Otherwise every file in that folder
                    // overwrites the file of the same name in the breed folder.
                    if (tp[2] != "-") // a stand-in main file may be supplied instead
                    {
                        foreach (var f in System.IO.Directory.GetFiles(tp[2]))
                        {
                            System.IO.File.Copy(f, System.IO.Path.Combine(breedDir,
                                System.IO.Path.GetFileName(f)), true);
                        }
                    }
                    // The breed is looked up again after the duplicate, so the editor opens on the
                    // freshly listed entry. The window gets a fixed size before Show.
                    var win = new EditorWindow(BreedStore.List().First(x => x.FileName == tp[0]))
                    {
                        Width = 1240, Height = 860
                    };
                    win.Show();
                    tlog.Add("use: " + win.TestTricks(tp[1], System.IO.Path.Combine(tp[3], "tricks-tab.png")));
                    win.TestShowProp(32, System.IO.Path.Combine(tp[3], "tricks-prop32.png"));
                    // The answer is preset to No before Save, so any pet-update question Save
                    // raises is answered without waiting for input.
                    win.AutoAnswerPetUpdate = MessageBoxResult.No;
                    tlog.Add("save: " + win.Save() + " / " + win.Status);
                    win.Close();
                }
                catch (Exception ex)
                {
                    tlog.Add(ex.ToString());
                }
                // The log goes to tricks-ui.txt in outdir, next to the two PNGs.
                System.IO.File.WriteAllLines(System.IO.Path.Combine(tp[3], "tricks-ui.txt"), tlog);
            }

            //   ODDLAUNCHER_APPLY   file: a list of replace/add lines from EditorWindow, applied
            //                       and read back to confirm each tag is there
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_APPLY") is { } ap)
            {
                // Each line of the file holds five tab-separated fields: action, target file,
                // type, id and data file. Lines with fewer fields are skipped. "add" calls
                // NeWriter.Add, and any other action calls Replace.
                var log = new System.Collections.Generic.List<string>();
                try
                {
                    foreach (var line in System.IO.File.ReadAllLines(ap))
                    {
                        var p = line.Split('\t');
                        if (p.Length < 5) continue;
                        var data = System.IO.File.ReadAllBytes(p[4]);
                        if (p[0] == "add") NeWriter.Add(p[1], p[2], p[3], data);
                        else NeWriter.Replace(p[1], p[2], p[3], data);
                        // After each write the target is read again, and its resources are looked
                        // up with the type and id upper-cased. "MISSING" means the write returned
                        // but no such key was found.
                        var rs = NeFile.Resources(System.IO.File.ReadAllBytes(p[1]));
                        log.Add($"{p[0]} {System.IO.Path.GetFileName(p[1])} {p[2]}/{p[3]} "
                            + $"{data.Length} bytes -> "
                            + (rs.ContainsKey((p[2].ToUpperInvariant(), p[3].ToUpperInvariant())) ? "ok" : "MISSING"));
                    }
                }
                catch (Exception ex)
                {
                    // A failure stops the remaining lines. The log so far plus the exception is
                    // written to the input path with ".log" added.
                    log.Add(ex.ToString());
                }
                System.IO.File.WriteAllLines(ap + ".log", log);
            }

            //   ODDLAUNCHER_EGGTEST   grabpng;outdir: on a scratch copy of HONKER, pick a game
            //                         texture for the belly, set the egg picture, save, then
            //                         read the egg and the breed back.
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_EGGTEST") is { } eg)
            {
                // ODDLAUNCHER_EGGTEST is "grabpng;outdir". Any earlier ZZEGG folder is deleted
                // first, so each run starts from a fresh duplicate of HONKER.
                var etp = eg.Split(';');
                var etlog = new System.Collections.Generic.List<string>();
                var tmpDir = System.IO.Path.Combine(BreedStore.Eggz, "ZZEGG");
                try
                {
                    if (System.IO.Directory.Exists(tmpDir))
                        System.IO.Directory.Delete(tmpDir, true);
                    var honker = BreedStore.List().First(x => x.FileName == "HONKER");
                    BreedFiles.Duplicate(honker.Folder, "ZZEGG", "Egg test",
                        BreedFiles.CodeOf(System.IO.Directory.GetFiles(honker.Folder, "*.odd").First()), null);

                    var win = new EditorWindow(BreedStore.List().First(x => x.FileName == "ZZEGG"))
                    {
                        Width = 1240, Height = 860
                    };
                    win.Show();
                    win.SelectBall(2, true);

                    // TextureEntries is logged before and after the pick of COW2, so the log shows
                    // whether the dropdown list changed.
                    etlog.Add("dropdown entries: " + win.TextureEntries
                        + ", picking COW2: " + win.TestPickGameTexture("COW2"));
                    // Let pending work on the dispatcher finish before reading the result back.
                    Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                    // Texture is an index into TextureList, and a negative value is logged as
                    // "none" rather than looked up.
                    var texs = win.Model.Lnz.TextureList();
                    etlog.Add($"belly texture now {win.Model.Balls[2].Texture} = "
                        + (win.Model.Balls[2].Texture >= 0 ? texs[win.Model.Balls[2].Texture].Path : "none")
                        + $"; dropdown entries {win.TextureEntries}");

                    win.TestEggPicture(etp[0]);
                    win.UpdateLayout();
                    // Invoking an empty action at Background priority returns only after
                    // higher-priority queued work, such as layout and render, has run. So the
                    // snapshot shows the egg picture just set.
                    Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                    win.Snapshot(System.IO.Path.Combine(etp[1], "egg-tab.png"));

                    etlog.Add("save: " + win.Save() + " / " + win.Status);
                    win.Close();

                    // Read the saved egg back.
                    var builtPath = System.IO.Path.Combine(tmpDir, "ZZEGG.ODD");
                    // Egg.Read loads the saved egg from the scratch file. The palette it is drawn
                    // with comes from the game's skeleton data.
                    var built = Egg.Read(builtPath);
                    var palette = Skeleton.Load(BreedStore.GameDir).Palette;
                    etlog.Add($"saved egg: {built.Frames().Count} frames");
                    // Only these frame numbers are drawn, each saved as egg-frameN.png in outdir.
                    foreach (int fr in new[] { 0, 1, 2, 4, 6, 20, 25 })
                    {
                        // SavePng writes nothing for a frame that produced no picture.
                        SavePng(built.Picture(fr, palette, 4), $"egg-frame{fr}.png", etp[1]);
                    }
                    // Reloading the file as a breed checks that saving the egg left the breed
                    // readable. Indexing TextureList with a negative belly texture throws, and the
                    // catch logs that.
                    var reBreed = BreedModel.Load(builtPath, Skeleton.Load(BreedStore.GameDir));
                    etlog.Add($"breed reloads: {reBreed.BreedName}, belly texture "
                        + $"{reBreed.Balls[2].Texture} = {reBreed.Lnz.TextureList()[reBreed.Balls[2].Texture].Path}");
                }
                catch (Exception ex)
                {
                    etlog.Add(ex.ToString());
                }
                finally
                {
                    // Cleanup runs even after a failure. Setting ODDLAUNCHER_INFOKEEP leaves the
                    // scratch folder for inspection, and delete errors are swallowed so that the
                    // log is still written.
                    try
                    {
                        if (System.IO.Directory.Exists(tmpDir)
                            && Environment.GetEnvironmentVariable("ODDLAUNCHER_INFOKEEP") == null)
                        {
                            System.IO.Directory.Delete(tmpDir, true);
                        }
                    }
                    catch { }
                }
                // The log is written after cleanup, as egg-test.txt in outdir.
                System.IO.File.WriteAllLines(System.IO.Path.Combine(etp[1], "egg-test.txt"), etlog);
            }

            //   ODDLAUNCHER_INFOTEST   outdir: Breed and Egg tabs on a scratch copy, saves,
            //                          reads the result back, and checks the egg now matches
            //                          Zott's
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_INFOTEST") is { } ie)
            {
                // ODDLAUNCHER_INFOTEST takes just the output folder. The scratch breed is ZZINFO,
                // rebuilt from HONKER on each run and removed in finally.
                var ilog = new System.Collections.Generic.List<string>();
                var tmpDir = System.IO.Path.Combine(BreedStore.Eggz, "ZZINFO");
                try
                {
                    if (System.IO.Directory.Exists(tmpDir)) System.IO.Directory.Delete(tmpDir, true);
                    var honker = BreedStore.List().First(x => x.FileName == "HONKER");
                    BreedFiles.Duplicate(honker.Folder, "ZZINFO", "Info test",
                        BreedFiles.CodeOf(System.IO.Directory.GetFiles(honker.Folder, "*.odd").First()), null);

                    var win = new EditorWindow(BreedStore.List().First(x => x.FileName == "ZZINFO"))
                    {
                        Width = 1240, Height = 860
                    };
                    win.Show();
                    // TestInfo receives a two-line description, a label, two hint lines and the
                    // name ZOTT. The info tab is then laid out and captured before saving.
                    win.TestInfo("A test breed description.\r\nSecond line.", "Favorite Thing:",
                        "Hint one\r\nHint two", "ZOTT");
                    win.UpdateLayout();
                    win.Snapshot(System.IO.Path.Combine(ie, "info-tab.png"));
                    ilog.Add("save: " + win.Save() + " / " + win.Status);
                    win.Close();

                    var sPath = System.IO.Path.Combine(tmpDir, "ZZINFO.ODD");
                    var sRaw = System.IO.File.ReadAllBytes(sPath);
                    var sRes = NeFile.Resources(sRaw);
                    // The three texts are read back under the fixed code "HK". STB line breaks are
                    // shown as " | " so that it stays on one log line.
                    ilog.Add("INF: " + BreedText.Read(sRaw, sRes, "INF", "HK"));
                    ilog.Add("DEF: " + BreedText.Read(sRaw, sRes, "DEF", "HK"));
                    ilog.Add("STB: " + BreedText.Read(sRaw, sRes, "STB", "HK").Replace("\r\n", " | "));

                    // Compare the saved egg against Zott's, with the FLM entries of both.
                    var zottFile = System.IO.Directory.GetFiles(
                        BreedStore.List().First(x => x.FileName == "ZOTT").Folder, "*.odd").First();
                    var zottRes = NeFile.Resources(System.IO.File.ReadAllBytes(zottFile));
                    // The EggKey values of the saved copy and the ZOTT file are compared for
                    // equality. Beside the result the log prints the FLM length under HK and each
                    // FLM id and length found in the ZOTT file.
                    ilog.Add("egg now matches Zott's: "
                        + (BreedText.EggKey(sPath) == BreedText.EggKey(zottFile))
                        + $" (FLM {sRes[("FLM", "HK")].Len} vs {string.Join(",",
                            zottRes.Where(k => k.Key.Type == "FLM").Select(k => k.Key.Id + " " + k.Value.Len))})");

                    // And the egg picture as it now reads.
                    var egg = BreedText.EggPicture(sPath, Skeleton.Load(BreedStore.GameDir).Palette, 3);
                    // EggPicture can return null, and then no info-egg.png is written.
                    if (egg != null)
                    {
                        using var f = System.IO.File.Create(System.IO.Path.Combine(ie, "info-egg.png"));
                        var p = new PngBitmapEncoder();
                        p.Frames.Add(BitmapFrame.Create(egg));
                        p.Save(f);
                    }
                    // A final load shows the breed data still parses after the info and egg
                    // changes.
                    var reloaded = BreedModel.Load(sPath, Skeleton.Load(BreedStore.GameDir));
                    ilog.Add($"breed still loads: {reloaded.BreedName}, {reloaded.Balls.Count} balls");
                }
                catch (Exception ex)
                {
                    ilog.Add(ex.ToString());
                }
                finally
                {
                    try
                    {
                        if (System.IO.Directory.Exists(tmpDir)
                            && Environment.GetEnvironmentVariable("ODDLAUNCHER_INFOKEEP") == null)
                        {
                            System.IO.Directory.Delete(tmpDir, true);
                        }
                    }
                    catch { }
                }
                // The log is written after cleanup, as info-test.txt in outdir.
                System.IO.File.WriteAllLines(System.IO.Path.Combine(ie, "info-test.txt"), ilog);
            }

            //   ODDLAUNCHER_SYNCYOUNG   folder: make the young pet match the current egg
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_SYNCYOUNG") is { } sg)
            {
                // ODDLAUNCHER_SYNCYOUNG names a breed folder. Its first .odd file is loaded, and
                // SyncYoung receives that file and its current LNZ text.
                var sgOut = System.IO.Path.Combine(BreedStore.Root, "launcher_syncyoung.txt");
                try
                {
                    var sgFile = System.IO.Directory.GetFiles(
                        BreedStore.List().First(x => x.FileName == sg).Folder, "*.odd").First();
                    var sgModel = BreedModel.Load(sgFile, Skeleton.Load(BreedStore.GameDir));
                    // SyncYoung's result is written as returned, after "synced: ".
                    System.IO.File.WriteAllText(sgOut, "synced: " + BreedFiles.SyncYoung(sgFile, sgModel.Lnz.Text));
                }
                catch (Exception ex)
                {
                    System.IO.File.WriteAllText(sgOut, ex.ToString());
                }
            }

            //   ODDLAUNCHER_UPDATEPET   folder: rewrite that breed's save files from its file
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_UPDATEPET") is { } up)
            {
                // ODDLAUNCHER_UPDATEPET names a breed folder. Its first .odd file is loaded and
                // passed with the folder to UpdatePetLook, and the result goes to
                // launcher_updatepet.txt.
                var upOut = System.IO.Path.Combine(BreedStore.Root, "launcher_updatepet.txt");
                try
                {
                    var upBreed = BreedStore.List().First(x => x.FileName == up);
                    var upModel = BreedModel.Load(
                        System.IO.Directory.GetFiles(upBreed.Folder, "*.odd").First(),
                        Skeleton.Load(BreedStore.GameDir));
                    System.IO.File.WriteAllText(upOut,
                        "updated: " + BreedFiles.UpdatePetLook(upBreed.Folder, upModel));
                }
                catch (Exception ex)
                {
                    System.IO.File.WriteAllText(upOut, ex.ToString());
                }
            }

            //   ODDLAUNCHER_RESETTEST   breed: reset its pet, list what was there before and after
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_RESETTEST") is { } rt)
            {
                // ODDLAUNCHER_RESETTEST names a breed. The folder's file names and status are
                // captured before the reset for comparison.
                var rtOut = System.IO.Path.Combine(BreedStore.Root, "launcher_resettest.txt");
                try
                {
                    var rb = BreedStore.List().First(x => x.FileName == rt);
                    var before = rb.Status + ": " + string.Join(" ",
                        System.IO.Directory.GetFiles(rb.Folder).Select(System.IO.Path.GetFileName));
                    // False is passed for the backup parameter that OnReset sets to true.
                    var removed = BreedStore.ResetPet(rb, false);
                    // The list is read again because rb still holds the status from before the
                    // reset. The breed's .INI is then printed with line breaks flattened, and a
                    // missing file ends in the catch.
                    var rb2 = BreedStore.List().First(x => x.FileName == rt);
                    System.IO.File.WriteAllText(rtOut,
                        $"before {before}\nremoved {removed}\n"
                        + $"after {rb2.Status}: " + string.Join(" ",
                            System.IO.Directory.GetFiles(rb2.Folder).Select(System.IO.Path.GetFileName))
                        + "\nini: " + System.IO.File.ReadAllText(
                            System.IO.Path.Combine(rb2.Folder, rt + ".INI")).Replace("\r\n", " | "));
                }
                catch (Exception ex)
                {
                    System.IO.File.WriteAllText(rtOut, ex.ToString());
                }
            }

            //   ODDLAUNCHER_FIXBANDS   folder: remove the bands that still point at an omitted
            //   ball, save the file and report which were removed.
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_FIXBANDS") is { } fix)
            {
                // ODDLAUNCHER_FIXBANDS names a breed folder. The result or the exception goes to
                // launcher_fixbands.txt.
                var fxOut = System.IO.Path.Combine(BreedStore.Root, "launcher_fixbands.txt");
                try
                {
                    var fxFile = System.IO.Directory.GetFiles(
                        BreedStore.List().First(x => x.FileName == fix).Folder, "*.odd").First();
                    var fxModel = BreedModel.Load(fxFile, Skeleton.Load(BreedStore.GameDir));
                    var rows = fxModel.Lnz.Rows("Linez");
                    // A Linez row with at least two values is removed when either of its first two
                    // values indexes an Omitted ball. Indexes at or beyond Balls.Count are not
                    // treated as omitted. For example, with 40 balls and ball 37 omitted, row
                    // 36,37 is removed and row 12,45 is kept.
                    var removedRows = System.Linq.Enumerable.Range(0, rows.Count)
                        .Where(i => rows[i].Length >= 2 && (
                               ((int)rows[i][0] < fxModel.Balls.Count && fxModel.Balls[(int)rows[i][0]].Omitted)
                            || ((int)rows[i][1] < fxModel.Balls.Count && fxModel.Balls[(int)rows[i][1]].Omitted)))
                        .ToList();
                    // The names are taken before DeleteRows, so they describe the rows as they
                    // were.
                    var named = removedRows.Select(i => $"{rows[i][0]}-{rows[i][1]}").ToList();
                    fxModel.Lnz.DeleteRows("Linez", removedRows);
                    // The edited LNZ text is saved back to the same file under the model's code.
                    BreedFiles.Write(fxFile, fxModel.Code, fxModel.Lnz.Text, null);
                    System.IO.File.WriteAllText(fxOut,
                        $"removed {removedRows.Count} band(s): {string.Join(" ", named)}");
                }
                catch (Exception ex)
                {
                    System.IO.File.WriteAllText(fxOut, ex.ToString());
                }
            }

            //   ODDLAUNCHER_FIELDTEST   logfile: type specific values into the fields and
            //   confirm each lands on the right ball; then remove the nose and save.
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_FIELDTEST") is { } ft)
            {
                // ODDLAUNCHER_FIELDTEST takes the log path. The scratch breed ZZFIELD is rebuilt
                // from HONKER each run and removed in finally unless ODDLAUNCHER_INFOKEEP is set.
                var flog = new System.Collections.Generic.List<string>();
                var tmpDir = System.IO.Path.Combine(BreedStore.Eggz, "ZZFIELD");
                try
                {
                    if (System.IO.Directory.Exists(tmpDir)) System.IO.Directory.Delete(tmpDir, true);
                    var honker = BreedStore.List().First(x => x.FileName == "HONKER");
                    BreedFiles.Duplicate(honker.Folder, "ZZFIELD", "Field test",
                        BreedFiles.CodeOf(System.IO.Directory.GetFiles(honker.Folder, "*.odd").First()), null);
                    var win = new EditorWindow(BreedStore.List().First(x => x.FileName == "ZZFIELD"));
                    win.Show();

                    // Edit one field at a time and let the window catch up before the next,
                    // which is what interactive use does.
                    void Pump(int ms)
                    {
                        // Pump runs a nested dispatcher loop for the given milliseconds. A
                        // one-shot timer stops itself and ends the frame, and meanwhile the
                        // window's queued work and timers run.
                        var f = new System.Windows.Threading.DispatcherFrame();
                        var t = new System.Windows.Threading.DispatcherTimer
                            { Interval = TimeSpan.FromMilliseconds(ms) };
                        t.Tick += (_, _) => { t.Stop(); f.Continue = false; };
                        t.Start();
                        System.Windows.Threading.Dispatcher.PushFrame(f);
                    }

                    win.SelectBall(2, true);
                    Pump(100);
                    // Size and Outline are read before typing, so the log shows the change the
                    // typed values made.
                    var before = win.Model.Balls[2].Size;
                    var beforeOutline = win.Model.Balls[2].Outline;
                    win.Type("size", "120");
                    Pump(700);
                    win.Type("outline", "3");
                    Pump(700);
                    flog.Add($"belly size {before:0.0} -> {win.Model.Balls[2].Size:0.0}, "
                        + $"outline {beforeOutline} -> {win.Model.Balls[2].Outline}; row now: "
                        + string.Join(",", win.Model.Lnz.Rows("Ballz Info")[2]));

                    win.SelectBall(24, true);
                    // AddBallToSelected returns the new ball's index. Its Row is used below to
                    // find the matching line in the Add Ball section.
                    var added = win.AddBallToSelected(0, -30, 0, 30, -1);
                    Pump(100);
                    win.Type("size", "55");
                    Pump(700);
                    win.Type("outline", "2");
                    Pump(700);
                    win.Type("x", "40");
                    Pump(700);
                    var nb = win.Model.Balls[added];
                    flog.Add($"added ball size {nb.Size:0.0}, outline {nb.Outline}; row now: "
                        + string.Join(",", win.Model.Lnz.Rows("Add Ball")[nb.Row]));
                    flog.Add("status: " + win.Status);

                    // Remove the nose, then save.
                    var bandsBefore = win.Model.Lines.Count(l => l.A == 37 || l.B == 37);
                    win.SelectBall(37, true);
                    win.RemoveOrRestore();
                    flog.Add($"nose had {bandsBefore} band(s); after removing: "
                        + $"{win.Model.Lines.Count(l => l.A == 37 || l.B == 37)}; status: " + win.Status);
                    // Save's result is not logged here, and the status was logged just before.
                    win.Save();
                    win.Close();
                }
                catch (Exception ex)
                {
                    flog.Add(ex.ToString());
                }
                finally
                {
                    try
                    {
                        if (System.IO.Directory.Exists(tmpDir)
                            && Environment.GetEnvironmentVariable("ODDLAUNCHER_INFOKEEP") == null)
                        {
                            System.IO.Directory.Delete(tmpDir, true);
                        }
                    }
                    catch { }
                }
                // The log goes to the path given in the variable itself.
                System.IO.File.WriteAllLines(ft, flog);
            }

            // ODDLAUNCHER_SAMPLE names a folder. SampleBreed.Build works there, and the lines it
            // returns, or the exception, go to sample_log.txt in that folder.
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_SAMPLE") is { } sd)
            {
                var log = System.IO.Path.Combine(sd, "sample_log.txt");
                try
                {
                    System.IO.File.WriteAllLines(log, SampleBreed.Build(sd));
                }
                catch (Exception ex)
                {
                    System.IO.File.WriteAllText(log, ex.ToString());
                }
            }

            // file;code;lnzfile[;code;lnzfile...]: replace the LNZ resources from text files
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_LNZWRITE") is { } lw)
            {
                var wp = lw.Split(';');
                // The values after the file name are taken two at a time as code and text file.
                // The condition wi + 1 < wp.Length drops a trailing code with no file, so
                // "f;A;a.txt;B" writes only A.
                for (int wi = 1; wi + 1 < wp.Length; wi += 2)
                {
                    // Line endings become CRLF: CRLF first turns into LF, then every LF turns into
                    // CRLF. So "x\r\ny\nz" ends as "x\r\ny\r\nz". Latin1 keeps one byte per
                    // character when reading and when writing.
                    NeWriter.Replace(wp[0], "LNZ", wp[wi],
                        System.Text.Encoding.Latin1.GetBytes(
                            System.IO.File.ReadAllText(wp[wi + 1], System.Text.Encoding.Latin1)
                                .Replace("\r\n", "\n").Replace("\n", "\r\n")));
                }
            }

            // Embed test: copy a stock Oddballz paint job into a breed file, then read back
            // everything that ended up in the textures list.
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_EMBEDTEX") is { } emb)
            {
                // ODDLAUNCHER_EMBEDTEX is "file;tex;tex...". Each texture after the first part is
                // embedded in order and reported with Embed's result, and then Listed reports what
                // the file now names.
                var p = emb.Split(';');
                var report = p.Skip(1).Select(t2 => t2 + " " + BreedTextures.Embed(p[0], t2)).ToList();
                report.Add("listed: " + string.Join(", ", BreedTextures.Listed(p[0])));
                System.IO.File.WriteAllLines(System.IO.Path.Combine(BreedStore.Root, "launcher_embed.txt"), report);
            }

            // The ';'-separated paths go through the same BreedStore.Install the Add button uses,
            // and its report lines are saved.
            if (Environment.GetEnvironmentVariable("ODDLAUNCHER_INSTALL") is { } it)
            {
                System.IO.File.WriteAllLines(
                    System.IO.Path.Combine(BreedStore.Root, "launcher_install.txt"),
                    BreedStore.Install(it.Split(';')));
            }
            // Whatever hooks ran, the self-test ends by listing every breed's title, detail and
            // status and then closing the launcher.
            System.IO.File.WriteAllLines(
                System.IO.Path.Combine(BreedStore.Root, "launcher_selftest.txt"),
                BreedStore.List().Select(b => $"{b.Title} | {b.Detail} | {b.Status}"));
            Close();
        }
    }

    /// <summary>
    /// Rebinds BreedList to a freshly read breed list and updates the count line. It calls
    /// OnSelection directly so the buttons match the selection that remains.
    /// </summary>
    void Refresh()
    {
        var breeds = BreedStore.List();
        BreedList.ItemsSource = breeds;
        int on = breeds.Count(b => b.Enabled);
        // Five breeds with four enabled gives "4 enabled, 1 disabled". When all five are enabled,
        // only "5 enabled" appears.
        CountText.Text = $"{on} enabled" + (breeds.Count > on ? $", {breeds.Count - on} disabled" : "");
        // OnSelection reads neither argument, so nulls are passed.
        OnSelection(null, null!);
    }

    /// <summary>
    /// False before the first start and once the process has exited. HasExited is read fresh on
    /// each use.
    /// </summary>
    bool GameRunning => game != null && !game.HasExited;

    // Rebuilds the screen list and selects the saved screen, else the primary one.
    void FillMonitors()
    {
        fillingMonitors = true;
        var screens = Monitors.List();
        var saved = Monitors.Saved;
        MonitorBox.ItemsSource = screens;
        // The selection falls back in order: the saved device name compared case-insensitively,
        // then the primary screen, then the first entry. It stays null when the list is empty.
        MonitorBox.SelectedItem = screens.FirstOrDefault(m =>
                m.Device.Equals(saved ?? "", StringComparison.OrdinalIgnoreCase))
            ?? screens.FirstOrDefault(m => m.Primary)
            ?? screens.FirstOrDefault();
        // With one screen or none the picker is disabled, since there is nothing to choose.
        MonitorBox.IsEnabled = screens.Count > 1;
        fillingMonitors = false;
    }

    /// <summary>
    /// Re-reads the screens through FillMonitors. The fillingMonitors flag keeps the reselection
    /// from being stored as a new choice.
    /// </summary>
    void OnMonitorDropDown(object sender, EventArgs e) => FillMonitors();

    void OnMonitorChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Changes made by FillMonitors and cleared selections are ignored. A user's pick is saved
        // at once.
        if (fillingMonitors || MonitorBox.SelectedItem is not Monitor screen)
        {
            return;
        }
        Monitors.Saved = screen.Device;
        // While the game runs, the status line says the pick applies only to the next start.
        if (GameRunning)
        {
            StatusText.Text = "The game will use that screen the next time it starts.";
        }
    }

    void OnOptions(object sender, RoutedEventArgs e)
    {
        // The dialog is told whether the game runs. The note appears only when the dialog returned
        // true and the game is still running after it closes.
        if (new OptionsDialog(GameRunning) { Owner = this }.ShowDialog() == true && GameRunning)
        {
            StatusText.Text = "The new options take effect the next time Oddballz starts.";
        }
    }

    void OnPlay(object sender, RoutedEventArgs e)
    {
        if (GameRunning)
        {
            StatusText.Text = "Oddballz is already running.";
            return;
        }

        // UseShellExecute must be false for start.Environment to be applied to the child process.
        // CreateNoWindow suppresses a console window, and the game runs with GameDir as its
        // working folder.
        var start = new ProcessStartInfo(BreedStore.GameExe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = BreedStore.GameDir,
        };
        // A stand-alone game folder's original-layout shim looks for its files here.
        start.Environment["ODDBALLZ_DIR"] = BreedStore.GameDir;
        Monitor? mon;
        // UnpackAll runs before each start. Any exception from it is swallowed, so Play goes on.
        try { BreedTextures.UnpackAll(); } catch { }
        // RECOMP_CRASHLOG is set to crash.log under Root.
        start.Environment["RECOMP_CRASHLOG"] = System.IO.Path.Combine(BreedStore.Root, "crash.log");
        // The chosen screen is passed only if a screen with exactly that device name is still
        // listed. Otherwise ODDBALLZ_MONITOR stays unset.
        if ((mon = MonitorBox.SelectedItem as Monitor) != null
            && Monitors.List().Any(x => x.Device == mon.Device))
        {
            start.Environment["ODDBALLZ_MONITOR"] = mon.Device;
        }
        // Settings.Apply works on the same start info after the launcher's own variables are set.
        Settings.Apply(start);

        try
        {
            game = Process.Start(start);
            game!.EnableRaisingEvents = true;
            // EnableRaisingEvents is needed for Exited to fire. The event arrives off the UI
            // thread, so the status and list updates are posted to the dispatcher.
            game.Exited += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusText.Text = "Oddballz closed.";
                Refresh();
            }));
            // This message is shown once the process has been started, without waiting for the
            // game window.
            StatusText.Text = "Oddballz is starting. The eggs take about 20 seconds to appear in the carton.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not start the game: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns true and explains on the status line when the game is running. Install, Reset,
    /// Toggle, Edit and Duplicate call it before acting.
    /// </summary>
    bool BlockedByGame()
    {
        if (!GameRunning)
        {
            return false;
        }
        StatusText.Text = "Close Oddballz first: breeds can only be changed while the game is not running.";
        return true;
    }

    /// <summary>
    /// Shared by the Add button and drag-and-drop. After installing, it refreshes the list and
    /// shows the report one entry per line.
    /// </summary>
    void Install(string[] paths)
    {
        if (BlockedByGame())
        {
            return;
        }
        var report = BreedStore.Install(paths);
        Refresh();
        StatusText.Text = string.Join("\n", report);
    }

    void OnAdd(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add Oddballz breeds",
            Multiselect = true,
            Filter = "Oddballz breeds (*.odd;*.odx;*.zip)|*.odd;*.odx;*.zip|All files|*.*",
        };
        // ShowDialog(this) returns true only when files were chosen and confirmed.
        if (d.ShowDialog(this) == true)
        {
            Install(d.FileNames);
        }
    }

    void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the copy effect. Marking the event handled stops other handlers from
        // changing Effects.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    void OnDrop(object sender, DragEventArgs e)
    {
        // GetData gives something other than a string array for non-file data, and the pattern
        // skips it.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            Install(paths);
        }
    }

    /// <summary>
    /// The per-breed buttons are enabled only when a Breed is selected, and Reset also needs a
    /// hatched pet. The toggle reads "Enable" for a disabled breed and "Disable" otherwise,
    /// including when nothing is selected.
    /// </summary>
    void OnSelection(object? sender, System.Windows.Controls.SelectionChangedEventArgs? e)
    {
        var b = BreedList.SelectedItem as Breed;
        EditButton.IsEnabled = DuplicateButton.IsEnabled = FolderButton.IsEnabled = ToggleButton.IsEnabled = b != null;
        ToggleButton.Content = b != null && !b.Enabled ? "Enable" : "Disable";
        ResetButton.IsEnabled = b != null && b.Hatched;
    }

    void OnReset(object sender, RoutedEventArgs e)
    {
        if (BreedList.SelectedItem is not Breed b || BlockedByGame())
        {
            return;
        }
        // With an empty PetName and Title T, the prompt names "your T". With a pet name P, it
        // names "P the T".
        var who = string.IsNullOrEmpty(b.PetName) ? "your " + b.Title : b.PetName + " the " + b.Title;
        // No is the default result, so pressing Enter does not reset.
        if (MessageBox.Show(this,
                "Reset " + who + " to a fresh, unhatched egg?\n\nIts save files (what it has "
                + "learned, its stats and name) go to the Recycle Bin. The breed itself is kept.",
                "Reset pet", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // The count returned by ResetPet picks the wording: 1 gives "1 save file" and 3 gives
            // "3 save files".
            int removed = BreedStore.ResetPet(b, backup: true);
            StatusText.Text = $"{b.Title} is a fresh egg again ({removed} save file"
                + $"{(removed == 1 ? "" : "s")} moved to the Recycle Bin).";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not reset: " + ex.Message;
        }
        // The list is refreshed after success or failure, so it shows the breed's current state.
        Refresh();
    }

    void OnToggle(object sender, RoutedEventArgs e)
    {
        if (BreedList.SelectedItem is not Breed b || BlockedByGame())
        {
            return;
        }
        try
        {
            // The message reads b.Enabled as the state before the toggle: a breed that was enabled
            // gets the disabled message.
            BreedStore.SetEnabled(b, !b.Enabled);
            StatusText.Text = b.Enabled
                ? b.Title + " is disabled. Its files and any hatched pet are kept; enable it to bring it back."
                : b.Title + " is back in the egg carton.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not move the breed: " + ex.Message;
        }
        // The list is refreshed after success or failure, so the breed shows in its current state.
        Refresh();
    }

    void OnEdit(object sender, RoutedEventArgs e)
    {
        if (BreedList.SelectedItem is not Breed b || BlockedByGame())
        {
            return;
        }
        OpenEditor(b);
    }

    /// <summary>
    /// Opens the editor modally with this window as owner. Refresh follows whether it opened or
    /// threw, so any changes it saved show in the list.
    /// </summary>
    void OpenEditor(Breed b)
    {
        try
        {
            new EditorWindow(b) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open the editor: " + ex.Message;
        }
        Refresh();
    }

    void OnDuplicate(object sender, RoutedEventArgs e)
    {
        if (BreedList.SelectedItem is not Breed src || BlockedByGame())
        {
            return;
        }
        var dlg = new DuplicateDialog(src) { Owner = this };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // The first .odd file in the source folder supplies the code passed to Duplicate.
            // First throws when there is none, and that is reported as a duplicate failure.
            var donor = System.IO.Directory.GetFiles(src.Folder, "*.odd").First();
            var code = BreedFiles.CodeOf(donor);
            var dest = BreedFiles.Duplicate(src.Folder, dlg.FileName, dlg.BreedName, code, null);
            Refresh();
            // The copy is found by its folder path, compared case-insensitively, in a freshly read
            // list. If it is found, the matching list item is selected and the editor opens on it.
            var copy = BreedStore.List().FirstOrDefault(x =>
                x.Folder.Equals(dest, StringComparison.OrdinalIgnoreCase));
            StatusText.Text = $"Made {dlg.BreedName} from {src.Title}. It is a new egg in the carton.";
            if (copy != null)
            {
                BreedList.SelectedItem = BreedList.Items.Cast<Breed>().FirstOrDefault(x => x.Folder == copy.Folder);
                OpenEditor(copy);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not duplicate: " + ex.Message;
        }
    }

    void OnShowFiles(object sender, RoutedEventArgs e)
    {
        if (BreedList.SelectedItem is Breed b)
        {
            // The folder is quoted so that a path with spaces reaches Explorer as one argument.
            Process.Start("explorer.exe", "\"" + b.Folder + "\"");
        }
    }

    void OnOpenEggz(object sender, RoutedEventArgs e)
    {
        // Opens Explorer on the Eggz folder, quoted in the same way.
        Process.Start("explorer.exe", "\"" + BreedStore.Eggz + "\"");
    }

    /// <summary>
    /// Writes bs as a PNG named name in dir. A null picture writes nothing, which the egg test uses
    /// for frames that produce no picture.
    /// </summary>
    static void SavePng(System.Windows.Media.Imaging.BitmapSource? bs, string name, string dir)
    {
        if (bs == null) return;
        using var f = System.IO.File.Create(System.IO.Path.Combine(dir, name));
        var e = new System.Windows.Media.Imaging.PngBitmapEncoder();
        e.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bs));
        e.Save(f);
    }
}
