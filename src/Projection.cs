/*
 * Shows a full-screen judging display on a chosen monitor, steps through a section's entries,
 * takes scores from the keyboard and saves each one through the owner window. Keys from both this
 * window and the owner reach HandleKey, which maps them to short strings and sends them to
 * navigation, to the print-label barcode buffer, or to RecordScore. RecordScore builds a cloned,
 * scored entry as pending, and Save persists it, then waits before moving on or ending the
 * section. A generation counter is bumped whenever the shown image or state changes, so earlier
 * title timers and save waits stop acting. Closing is routed through Stop, which refuses while a
 * score is unsaved.
 */
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace ClubManagerWindows;

public class Projection : Window
{
    /// <summary>
    /// Win32 call used once, from SourceInitialized, to place this window over the target monitor.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(
        nint window,
        nint after,
        int x,
        int y,
        int width,
        int height,
        uint flags);
    readonly MainWindow owner;
    /// <summary>
    /// Working copy of the section's entries; a saved row replaces its slot, and unscored rows are
    /// those whose Score is null.
    /// </summary>
    readonly List<Entry> entries;
    readonly SpeechSynthesizer speech = new();
    readonly Image photo = new()
    {
        Stretch = Stretch.Uniform,
        Margin = new Thickness(20),
    };
    readonly TextBlock caption = new()
    {
        Foreground = Brushes.White,
        FontSize = 26,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(20, 20, 20, 55),
        Background = Brushes.Black,
    };
    readonly TextBlock score = new()
    {
        Foreground = Brushes.White,
        FontSize = 56,
        FontWeight = FontWeights.Bold,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(20),
        Background = Brushes.Black,
    };
    readonly TextBlock status = new()
    {
        Foreground = Brushes.White,
        FontSize = 17,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(12, 12, 220, 12),
        TextWrapping = TextWrapping.Wrap,
    };
    readonly TextBlock remaining = new()
    {
        Foreground = Brushes.White,
        Background = Brushes.Black,
        FontSize = 17,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(12),
        Padding = new Thickness(4),
        IsHitTestVisible = false,
    };
    readonly TextBlock slide = new()
    {
        Foreground = Brushes.White,
        FontSize = 26,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        MaxWidth = 1000,
        Margin = new Thickness(30),
    };
    /// <summary>
    /// Buffer of digits from the print-label scanner, submitted with Enter or, when it holds a lone
    /// digit, read back as a score key by scanTimer.
    /// </summary>
    readonly PrintBarcodeInput barcode = new();
    /// <summary>
    /// Waits 400 ms after a lone digit in print judging; if no second digit arrives by then, the
    /// digit is treated as a score rather than the start of a label.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer scanTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(400),
    };
    readonly TextBlock scanner = new()
    {
        Foreground = Brushes.White,
        Background = Brushes.Black,
        FontSize = 18,
        Margin = new Thickness(18),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        Padding = new Thickness(12),
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 650,
    };
    /// <summary>
    /// Decided once from the first entry's section, so every entry is handled in that section's
    /// judging format.
    /// </summary>
    readonly bool printJudging;
    /// <summary>
    /// index is -1 before any image and entries.Count once the section has ended; generation is a
    /// token that invalidates title timers and save waits whenever it changes.
    /// </summary>
    int index = -1, generation;
    /// <summary>
    /// Per-judge marks for the 15-point format, one slot per key set, reset for each image.
    /// </summary>
    int?[] marks = new int?[3];
    /// <summary>
    /// A cloned, scored entry whose save has not yet succeeded; while set, navigation, new scores
    /// and leaving are blocked and Enter retries.
    /// </summary>
    Entry? pending;
    /// <summary>
    /// advancing is true between a successful save and the next image; closed is set once by Stop.
    /// </summary>
    bool advancing, closed;
    /// <summary>
    /// When the shown title is due to hide; Save waits at least until then before advancing.
    /// </summary>
    DateTime titleUntil;
    public Projection(
        MainWindow owner,
        List<Entry> entries,
        Forms.Screen screen)
    {
        this.owner = owner;
        this.entries = entries;
        var first = entries.FirstOrDefault();
        printJudging = owner.Current?.Base.Sections
            .FirstOrDefault(s => s.Id == first?.SectionId)
            ?.JudgingFormat == "prints";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Black;
        Topmost = true;
        ShowInTaskbar = true;
        // Grid children overlay one another in order, so the scanner prompt and the remaining
        // count draw on top of the photo.
        var root = new Grid();
        root.Children.Add(photo);
        root.Children.Add(caption);
        root.Children.Add(score);
        root.Children.Add(status);
        root.Children.Add(slide);
        root.Children.Add(scanner);
        root.Children.Add(remaining);
        Content = root;
        UpdateRemaining();
        slide.Text = owner.Current?.Base.Competition.Name
            + (printJudging
                ? "\n\nScan a print label to select its photograph, then use the scoring keys.\n"
                : "\n\nPress → to start. Use ← and → to navigate.\n")
            + (owner.Current?.Base.Competition.ScoreMax == 15
                ? "Judge 1: Q W E R · Judge 2: T Y U I · Judge 3: O P [ ]\nEach set scores 2, 3, 4, 5."
                : "Keys 1–9 and 0 enter the competition scores.")
            + "\n\nX or Esc returns to the control panel.";
        // Runs once per start, only after a lone digit has stayed in the buffer for 400 ms, and
        // hands that digit to RecordScore unless the window has closed.
        scanTimer.Tick += (_, _) =>
        {
            scanTimer.Stop();
            var key = barcode.TakeSingleScoreKey();
            if (key != null && !closed) RecordScore(key);
            UpdateScanner();
        };
        UpdateScanner();
        // The window handle exists only from SourceInitialized on; -1 is HWND_TOPMOST and 0x0040
        // is SWP_SHOWWINDOW, so the window is shown topmost over the screen's full bounds.
        SourceInitialized += (_, _) =>
        {
            var bounds = screen.Bounds;
            SetWindowPos(
                new System.Windows.Interop.WindowInteropHelper(this).Handle,
                new nint(-1),
                bounds.X,
                bounds.Y,
                bounds.Width,
                bounds.Height,
                0x0040);
        };
        PreviewKeyDown += HandleKey;
        // Listening on the owner lets scoring keys work while the control panel has focus; Stop
        // removes this handler.
        owner.PreviewKeyDown += HandleKey;
        Closing += OnClosing;
    }
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Stop sets closed before it calls Close, so a close that follows Stop is not cancelled.
        if (closed)
            return;
        // Closing always goes through Stop, so an unsaved score blocks it. Stop runs after this
        // event, because a window cannot be closed again while it is closing.
        e.Cancel = true;
        _ = Dispatcher.InvokeAsync(Stop);
    }
    public void Stop()
    {
        if (closed)
            return;
        // An unsaved score keeps the window open; HandleKey routes Enter to Save for a retry.
        if (pending != null)
        {
            status.Text = "Score save failed. Press Enter to retry before leaving.";
            return;
        }
        closed = true;
        scanTimer.Stop();
        // Bumping generation ends any Save wait loop and stops pending title timers from clearing
        // captions.
        generation++;
        speech.SpeakAsyncCancelAll();
        speech.Dispose();
        owner.PreviewKeyDown -= HandleKey;
        // Detached so the Close below is not cancelled and sent back here.
        Closing -= OnClosing;
        Close();
        owner.JudgingEnded();
    }
    void UpdateRemaining() =>
        remaining.Text = entries.Count(entry => entry.Score is null)
            + " left to score";
    void UpdateScanner(string message = "")
    {
        // In print judging the prompt shows, unless the section has ended, when nothing is
        // selected, between a save and the next scan, when the image failed to load, or while
        // digits are being typed.
        scanner.Visibility = printJudging && index != entries.Count
            && (index < 0 || advancing || photo.Source is null
                || barcode.Digits.Length > 0)
            ? Visibility.Visible : Visibility.Collapsed;
        scanner.Text = "Scan print label"
            + (barcode.Digits.Length > 0 ? "\n" + barcode.Digits : "")
            + (message.Length > 0 ? "\n" + message : "");
    }
    void HandleKey(object sender, KeyEventArgs e)
    {
        // Auto-repeat and modifier chords are ignored, so a held key cannot enter several scores.
        if (e.IsRepeat || Keyboard.Modifiers != ModifierKeys.None)
            return;
        // Main-row and keypad digits both become "0" to "9", the bracket keys become their
        // characters, and any other key becomes its lowercased name, so Q gives "q" for the
        // 15-point key sets.
        var key = e.Key switch
        {
            Key.D0 or Key.D1 or Key.D2 or Key.D3 or Key.D4
                or Key.D5 or Key.D6 or Key.D7 or Key.D8 or Key.D9
                => (e.Key - Key.D0).ToString(),
            Key.NumPad0 or Key.NumPad1 or Key.NumPad2 or Key.NumPad3
                or Key.NumPad4 or Key.NumPad5 or Key.NumPad6 or Key.NumPad7
                or Key.NumPad8 or Key.NumPad9
                => (e.Key - Key.NumPad0).ToString(),
            Key.Oem4 => "[",
            Key.Oem6 => "]",
            _ => e.Key.ToString().ToLowerInvariant(),
        };
        // Leaving is checked before the pending test, so a judge can always ask to leave; Stop
        // itself refuses while a score is unsaved.
        if (e.Key is Key.X or Key.Escape)
        {
            e.Handled = true;
            Stop();
            return;
        }
        if (e.Key == Key.Enter && pending != null)
        {
            e.Handled = true;
            Save();
            return;
        }
        if (pending != null) { e.Handled = true; return; }
        if (printJudging)
        {
            // In print judging, digits always go to the barcode buffer rather than straight to
            // scoring.
            if (key.Length == 1 && key[0] >= '0' && key[0] <= '9')
            {
                e.Handled = true;
                scanTimer.Stop();
                // Typing during the post-save wait starts a new label, so the wait and the title
                // timer are cancelled.
                if (advancing) { generation++; caption.Text = ""; }
                barcode.Append(key);
                // Only the first digit after a loaded photo arms the timer; a second digit stops
                // it, so a multi-digit label never scores. The 15-point format scores with
                // letters, so it needs no timer.
                if (photo.Source != null && !advancing
                    && owner.Current?.Base.Competition.ScoreMax != 15
                    && barcode.Digits.Length == 1)
                    scanTimer.Start();
                UpdateScanner();
                return;
            }
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                scanTimer.Stop();
                // Submit gives the matched row's index in entries, or null when the typed label
                // matches none.
                var row = barcode.Submit(entries);
                if (row is not null)
                {
                    ShowImage(row.Value);
                    return;
                }
                // On an unrecognised label the display returns to the no-selection state and the
                // owner's live marks are cleared.
                generation++;
                index = -1;
                advancing = false;
                photo.Source = null;
                score.Text = caption.Text = "";
                speech.SpeakAsyncCancelAll();
                marks = new int?[3];
                owner.LiveMarks(marks, "");
                slide.Text = "Scan a print label to select its photograph.";
                UpdateScanner(
                    "Barcode not recognised in this section. "
                    + "Check the eight-digit print label and scan again.");
                return;
            }
            if (e.Key == Key.Back)
            {
                e.Handled = true;
                scanTimer.Stop();
                barcode.Backspace();
                UpdateScanner();
                return;
            }
            // Arrows are disabled in print judging, and other keys are ignored while a label is
            // half typed.
            if (barcode.Digits.Length > 0 || e.Key is Key.Left or Key.Right)
            {
                e.Handled = true;
                return;
            }
        }
        if (e.Key is Key.Left or Key.Right)
        {
            // At either end of the list the key is left unhandled and nothing changes.
            var next = index + (e.Key == Key.Left ? -1 : 1);
            if (next >= 0 && next < entries.Count)
            {
                e.Handled = true;
                ShowImage(next);
            }
            return;
        }
        e.Handled = true;
        RecordScore(key);
    }
    void RecordScore(string key)
    {
        if (index < 0 || index >= entries.Count || advancing
            || pending != null || photo.Source is null)
            return;
        // Scoring works on a clone, so entries keeps the old score until the owner's save
        // succeeds.
        var row = Store.Clone(entries[index]);
        var scoreMax = owner.Current.Base.Competition.ScoreMax;
        // The 15-point format takes three judges' key sets; any other maximum takes one digit,
        // where 0 means the maximum and 1–9 gain 10 when the maximum is 20, so with a maximum of
        // 20 the key 7 gives 17 and the key 0 gives 20.
        if (scoreMax == 15)
        {
            var sets = new[] { "qwer", "tyui", "op[]" };
            // Each judge owns four keys, and a key's position gives its mark: "e" is set 0,
            // position 2, so judge 1 gets 4, while "]" gives judge 3 a 5.
            var set = Array.FindIndex(sets, s =>
                key.Length == 1 && s.Contains(key));
            if (set < 0)
                return;
            marks[set] = 2 + sets[set].IndexOf(key);
            owner.LiveMarks(
                marks,
                $"Marks received: {marks.Count(m => m is not null)} / 3");
            status.Text =
                $"Marks received: {marks.Count(m => m is not null)} / 3";
            // Nothing is saved until all three judges have marked, and a judge's repeat key
            // overwrites that judge's mark; marks 3, 4 and 5 score 12.
            if (marks.Any(m => m is null))
                return;
            row.Judge1Score = marks[0];
            row.Judge2Score = marks[1];
            row.Judge3Score = marks[2];
            row.Score = marks.Sum();
        }
        else if (key.Length == 1 && int.TryParse(key, out var value) && value <= 9)
            row.Score = value == 0
                ? scoreMax
                : value + (scoreMax == 20 ? 10 : 0);
        else
            return;
        // Setting pending first lets Enter retry the save if it throws.
        pending = row;
        Save();
    }
    async void ShowImage(int next)
    {
        if (pending != null)
            return;
        scanTimer.Stop();
        barcode.Clear();
        // A new generation stops the previous image's title timer and any save wait from acting.
        generation++;
        var token = generation;
        index = next;
        advancing = false;
        marks = new int?[3];
        speech.SpeakAsyncCancelAll();
        caption.Text = "";
        titleUntil = DateTime.MinValue;
        var row = entries[index];
        slide.Text = "";
        photo.Source = MainWindow.Bitmap(Store.Image(owner.Current, row));
        score.Text = row.Score?.ToString() ?? "";
        status.Text = printJudging
            ? "ID: " + row.Id
            : "Image " + (index + 1) + " of " + entries.Count;
        UpdateScanner();
        // After a failed load the entry is not selected in the owner and no title is shown; the
        // empty photo also blocks scoring.
        if (photo.Source is null)
        {
            status.Text = "Image could not be loaded. "
                + "Scan the label again to retry.";
            return;
        }
        owner.SelectEntry(row.Id);
        owner.LiveMarks(marks, "Ready for judge marks.");
        if (owner.ShowTitle.IsChecked == true)
        {
            caption.Text = row.Title;
            // Save waits at least until this time before advancing, so a quick score does not cut
            // the title short.
            titleUntil = DateTime.UtcNow.AddSeconds(3);
            _ = HideTitle(token);
        }
        if (owner.SpeakTitle.IsChecked == true)
            Speak(row.Title);
        await Task.CompletedTask;
    }
    /// <summary>
    /// Clears the caption after three seconds, but only if no image change, new label or Stop has
    /// bumped generation since the title was shown.
    /// </summary>
    async Task HideTitle(int token)
    {
        await Task.Delay(3000);
        if (!closed && generation == token)
            caption.Text = "";
    }
    /// <summary>
    /// Speech errors are swallowed, so a synthesizer failure does not interrupt scoring.
    /// </summary>
    void Speak(string text)
    {
        try { if (!string.IsNullOrEmpty(text)) speech.SpeakAsync(text); }
        catch (Exception) { }
    }
    async void Save()
    {
        if (pending is null) return;
        // Captured before the save, so a later image change, new label or Stop ends the wait
        // below.
        var token = generation;
        try
        {
            var scored = pending;
            owner.SaveScored(scored);
            entries[index] = Store.Clone(scored);
            UpdateRemaining();
            pending = null;
            score.Text = scored.Score?.ToString() ?? "";
            status.Text = "";
            advancing = true;
            // The display holds for at least 2 s, or until the title hides if that is later:
            // against a 3 s title, a score saved at 1 s waits 2 s, and one saved at 0.5 s waits
            // 2.5 s.
            var waitUntil = DateTime.UtcNow.AddSeconds(2);
            if (titleUntil > waitUntil) waitUntil = titleUntil;
            if (owner.SpeakScore.IsChecked == true) Speak(score.Text);
            // Speech can extend the wait, but not beyond 12 s after the save.
            var speechLimit = DateTime.UtcNow.AddSeconds(12);
            // In print judging the next photo comes from the next scan, so the method stops here
            // while any entry is unscored, leaving advancing set and the scan prompt showing.
            if (printJudging)
            {
                UpdateScanner();
                if (entries.Any(e => e.Score is null))
                    return;
            }
            while (!closed && token == generation && (
                DateTime.UtcNow < waitUntil ||
                (speech.State == SynthesizerState.Speaking
                    && DateTime.UtcNow < speechLimit)))
                await Task.Delay(100);
            if (closed || token != generation) return;
            advancing = false;
            // Without print judging the next entry follows; after the last one, or once every
            // print is scored, the end slide shows and index moves past the list.
            if (!printJudging && index + 1 < entries.Count)
                ShowImage(index + 1);
            else
            {
                index = entries.Count;
                photo.Source = null;
                score.Text = caption.Text = status.Text = "";
                slide.Text = "End of section\n\n"
                    + "Press X or Esc to return to results.";
                UpdateScanner();
            }
        }
        catch (Exception ex)
        {
            // A failure clears advancing but keeps pending, so HandleKey sends Enter back here for
            // a retry.
            status.Text = "Score save failed: " + ex.Message
                + " Press Enter to retry.";
            advancing = false;
        }
    }
}
