/*
 * A dialog for typing commands. A searchable list of CommandExample entries sits on the left and a
 * transcript with an input box on the right. Library entries and Tab suggestions only fill the
 * input box. Submitting passes the trimmed text to the execute callback given to the constructor,
 * then writes the prompt and its ConsoleReply to the transcript. Up to 100 distinct submissions
 * can be recalled with Up and Down. The owner calls SetScope to set the sheet and cell shown in
 * the header and used for formulas. It also calls RefreshCommandLanguage after a language change,
 * which reloads the entries and retranslates labels. Feedback texts are stored as German keys and
 * translated for display.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace wellavel;

/// <summary>
/// Result of one command; Error and Preview decide the transcript color and whether the input is
/// kept after submitting.
/// </summary>
internal sealed class ConsoleReply
{
    public readonly string Text;
    public readonly bool Error;
    public readonly bool Preview;

    public ConsoleReply(string text, bool error = false, bool preview = false)
    {
        Text = text;
        Error = error;
        Preview = preview;
    }
}

// The Command-K surface: examples, suggestions, command history and formula
// preparation. Existing actions remain the engine.
internal sealed class CommandConsole : Form
{
    /// <summary>
    /// Entry offered on suggestionButton; Tab or a click copies its prompt into the input.
    /// </summary>
    private CommandExample? suggestion;

    /// <summary>
    /// Empty until RefreshCommandLanguage loads the catalogue, which the constructor does once.
    /// </summary>
    private List<CommandExample> entries = new();

    private static Color Ink => FoxTheme.Ink;
    private static Color Paper => FoxTheme.Canvas;
    private static Color Muted => FoxTheme.Muted;
    private static Color Accent => FoxTheme.Accent;
    private static Color ErrorColor => FoxTheme.Error;

    private readonly TextBox search = new();
    private readonly TextBox input = new();
    private readonly ListBox library = new();
    private readonly Label scope = new();
    private readonly Label detail = new();
    private readonly Label example = new();
    private readonly Label feedback = new();
    private readonly RichTextBox log = new();
    private readonly Label emptyHistory = new();
    private readonly Button insert = new();
    private readonly Button writeFormula = new();
    private readonly Button run = new();
    private readonly Button suggestionButton = new();
    private readonly Func<string, ConsoleReply> execute;
    private readonly List<string> history = new();
    /// <summary>
    /// Index into history; equal to history.Count while the input shows the new, unsent line.
    /// </summary>
    private int historyPosition;
    /// <summary>
    /// Text typed on the new line, restored when Down returns past the newest history entry.
    /// </summary>
    private string draft = "";
    /// <summary>
    /// Flips once, on the first Record, when the transcript replaces the empty-history hint.
    /// </summary>
    private bool hasRun;
    /// <summary>
    /// Prefixed to formula prompts; stays "A1" until SetScope is called.
    /// </summary>
    private string activeCell = "A1";
    /// <summary>
    /// The untranslated key and its error flag are kept so RefreshCommandLanguage can show the same
    /// message in the new language.
    /// </summary>
    private string feedbackMessage = DefaultFeedback;
    private bool feedbackError;
    private const string DefaultFeedback = "Enter ausführen   ·   ↑/↓ Verlauf   ·   Strg+F Suche";

    public CommandConsole(Font font, Icon icon, Func<string, ConsoleReply> execute)
    {
        this.execute = execute;
        Text = "wellavel – Befehle";
        ClientSize = new Size(920, 552);
        MinimumSize = new Size(760, 495);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Font = font;
        Icon = icon;
        BackColor = Paper;
        ForeColor = Ink;
        AutoScaleMode = AutoScaleMode.Dpi;

        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2,
            Padding = new Padding(12)
        };
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 302F));
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 43F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.Controls.Add(new FoxBadge(27), 0, 0);
        SetLabel(scope, "", Muted);
        scope.Name = "CommandScope";
        scope.AutoEllipsis = true;
        header.Controls.Add(scope, 1, 0);
        outer.Controls.Add(header, 0, 0);
        outer.SetColumnSpan(header, 2);

        outer.Controls.Add(BuildLibrary(), 0, 1);
        outer.Controls.Add(BuildConversation(), 1, 1);
        Controls.Add(outer);

        // Enter submits through the run button, except in the search box and library, where
        // ProcessDialogKey takes Enter first.
        AcceptButton = run;
        ActiveControl = input;
        search.TextChanged += (_, _) => RefreshLibrary();
        library.SelectedIndexChanged += (_, _) => ShowExample();
        library.DoubleClick += (_, _) => UseSelected(false);
        SearchEnter(search);
        SearchEnter(library);
        insert.Click += (_, _) => UseSelected(false);
        writeFormula.Click += (_, _) => UseSelected(true);
        run.Click += (_, _) => Submit();
        // The run button is enabled only while the input holds something other than whitespace.
        input.TextChanged += (_, _) => { run.Enabled = input.Text.Trim().Length != 0; RefreshSuggestion(); };
        suggestionButton.Click += (_, _) => UseSuggestion();
        input.KeyDown += Recall;
        // Under high contrast the system colors are left as they are.
        run.EnabledChanged += (_, _) =>
        {
            if (FoxTheme.HighContrast) return;
            run.BackColor = run.Enabled ? Accent : FoxTheme.Line;
            run.ForeColor = run.Enabled ? FoxTheme.AccentText : Muted;
        };

        // Set after the EnabledChanged handler is attached, so the handler paints the disabled
        // colors from the start.
        run.Enabled = false;
        RefreshCommandLanguage();
    }

    public void SetScope(string sheet, string address)
    {
        activeCell = address;
        var text = UiLanguage.Text("Aktives Blatt") + "  " + sheet + "   ·   " +
            UiLanguage.Text("Zelle") + " " + address;
        // Assigns only on a change, so repeated calls with the same sheet and cell leave the label
        // alone.
        if (scope.Text != text) scope.Text = text;
        writeFormula.AccessibleDescription = string.Format(
            UiLanguage.Text("Formel für Zelle {0} vorbereiten"), address);
    }

    private Control BuildLibrary()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, BackColor = FoxTheme.Surface,
            Padding = new Padding(10), Margin = new Padding(0, 0, 10, 0)
        };
        // Rows: title, search, hint, list, detail, example, two buttons; −1 marks the list row,
        // which takes the remaining height while the rest are fixed pixel heights.
        foreach (var height in new[] { 24, 27, 24, -1, 74, 46, 34, 34 })
        {
            panel.RowStyles.Add(height < 0
                ? new RowStyle(SizeType.Percent, 100F)
                : new RowStyle(SizeType.Absolute, height));
        }
        panel.Controls.Add(new Label
        {
            Text = "Befehle und Funktionen", Dock = DockStyle.Fill,
            ForeColor = Accent, TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        search.Name = "LibrarySearch";
        search.Dock = DockStyle.Fill;
        panel.Controls.Add(search, 0, 1);
        panel.Controls.Add(new Label
        {
            Text = "Suchen: Summe, Datum, FILTER", Dock = DockStyle.Fill,
            ForeColor = Muted, AutoEllipsis = true
        }, 0, 2);

        library.Name = "CommandLibrary";
        library.Dock = DockStyle.Fill;
        library.IntegralHeight = false;
        library.BackColor = FoxTheme.Surface;
        library.ForeColor = Ink;
        // Owner drawing is a color and contrast enhancement. In HighContrast the
        // system must paint the list, and its accent colors, itself.
        if (!FoxTheme.HighContrast)
        {
            library.DrawMode = DrawMode.OwnerDrawFixed;
            // Each row is at least 22 px, or the font height plus 7 px when that is taller.
            library.ItemHeight = Math.Max(22, Font.Height + 7);
            library.DrawItem += DrawLibraryEntry;
        }
        panel.Controls.Add(library, 0, 3);

        SetLabel(detail, "", Muted); detail.AutoEllipsis = true;
        panel.Controls.Add(detail, 0, 4);
        SetLabel(example, "", Ink); example.AutoEllipsis = true;
        panel.Controls.Add(example, 0, 5);

        ConfigureButton(insert, "In Eingabe übernehmen", "InsertExample");
        ConfigureButton(writeFormula, "Als Zellformel vorbereiten", "InsertCellFormula");
        panel.Controls.Add(insert, 0, 6);
        panel.Controls.Add(writeFormula, 0, 7);
        return panel;
    }

    private Control BuildConversation()
    {
        // The fixed 88 px column holds the run button beside the input; rows are title,
        // transcript, label, input, suggestion and feedback.
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, Margin = Padding.Empty,
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F), new ColumnStyle(SizeType.Absolute, 88F) },
            RowStyles =
            {
                new RowStyle(SizeType.Absolute, 26F), new RowStyle(SizeType.Percent, 100F),
                new RowStyle(SizeType.Absolute, 27F), new RowStyle(SizeType.Absolute, 34F),
                new RowStyle(SizeType.Absolute, 28F), new RowStyle(SizeType.Absolute, 27F)
            }
        };
        panel.Controls.Add(new Label
        {
            Text = "Verlauf", Dock = DockStyle.Fill, ForeColor = Accent, TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        log.Name = "CommandTranscript";
        log.Dock = DockStyle.Fill;
        log.ReadOnly = true;
        log.BackColor = FoxTheme.Surface;
        log.ForeColor = Ink;
        log.DetectUrls = false;
        // Hidden until the first Record; until then emptyHistory fills the same frame with a
        // starter example.
        log.Visible = false;
        var historyFrame = new Panel
        {
            Dock = DockStyle.Fill, BackColor = FoxTheme.Surface, BorderStyle = BorderStyle.FixedSingle
        };
        log.BorderStyle = BorderStyle.None;
        historyFrame.Controls.Add(log);

        emptyHistory.Name = "CommandEmptyHistory";
        emptyHistory.Dock = DockStyle.Fill;
        emptyHistory.TextAlign = ContentAlignment.MiddleCenter;
        emptyHistory.ForeColor = Muted;
        emptyHistory.Padding = new Padding(12);
        historyFrame.Controls.Add(emptyHistory);
        panel.Controls.Add(historyFrame, 0, 1);
        panel.SetColumnSpan(historyFrame, 2);
        panel.Controls.Add(new Label
        {
            Text = "Befehl eingeben", Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 2);
        input.Name = "CommandInput";
        input.MaxLength = 8192;
        input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        panel.Controls.Add(input, 0, 3);
        ConfigureButton(run, "Ausführen", "RunCommand");
        FoxTheme.StyleButton(run, true);
        panel.Controls.Add(run, 1, 3);
        SetLabel(feedback, DefaultFeedback, Muted);
        feedback.Name = "CommandFeedback";
        feedback.AutoEllipsis = true;
        suggestionButton.Name = "CommandSuggestion";
        suggestionButton.Dock = DockStyle.Fill;
        suggestionButton.TextAlign = ContentAlignment.MiddleLeft;
        suggestionButton.AutoEllipsis = true;
        suggestionButton.UseMnemonic = false;
        FoxTheme.StyleButton(suggestionButton, false);
        // Stays hidden until SetSuggestion receives an entry.
        suggestionButton.Hide();
        panel.Controls.Add(suggestionButton, 0, 4);
        panel.SetColumnSpan(suggestionButton, 2);
        panel.Controls.Add(feedback, 0, 5);
        panel.SetColumnSpan(feedback, 2);
        return panel;
    }

    private static void ConfigureButton(Button button, string text, string name)
    {
        button.Text = text; button.Name = name; button.Dock = DockStyle.Fill;
        FoxTheme.StyleButton(button, false);
    }

    private static void SetLabel(Label label, string text, Color color)
    {
        label.Dock = DockStyle.Fill; label.Text = text; label.ForeColor = color;
        label.TextAlign = ContentAlignment.MiddleLeft;
    }

    private void DrawLibraryEntry(object? sender, DrawItemEventArgs e)
    {
        // DrawItem can arrive with index −1, for example on an empty list, so out-of-range indexes
        // draw nothing.
        if (e.Index < 0 || e.Index >= library.Items.Count) return;
        using (var background = new SolidBrush((e.State & DrawItemState.Selected) != 0 ?
            FoxTheme.Selection : FoxTheme.Surface))
            e.Graphics.FillRectangle(background, e.Bounds);
        // Text is inset 6 px on each side of the row.
        var bounds = Rectangle.Inflate(e.Bounds, -6, 0);
        // NoPrefix stops an & in an entry's text from being treated as a mnemonic marker.
        TextRenderer.DrawText(e.Graphics, library.Items[e.Index].ToString(), Font, bounds, Ink,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        e.DrawFocusRectangle();
    }

    internal void RefreshCommandLanguage()
    {
        emptyHistory.Text = string.Join(Environment.NewLine, new[]
        {
            UiLanguage.Text("Ein Beispiel zum Start"),
            string.Empty,
            UiLanguage.Text("=SUM(B2:B20) zeigt das Ergebnis hier an."),
            UiLanguage.Text("D2 = SUM(B2:B20) trägt die Formel ins Blatt ein.")
        });
        scope.AccessibleName = UiLanguage.Text("Aktives Tabellenblatt und Zelle");
        search.AccessibleName = UiLanguage.Text("Befehle und Funktionen suchen");
        library.AccessibleName = UiLanguage.Text("Verfügbare Befehle");
        log.AccessibleName = UiLanguage.Text("Befehlsverlauf und Ergebnisse");
        input.AccessibleName = UiLanguage.Text("Befehl eingeben");
        SetFeedback(feedbackMessage, feedbackError);
        entries = CommandExamples.All().ToList();
        RefreshLibrary();
        RefreshSuggestion();
    }

    private void RefreshLibrary()
    {
        // Read before Items.Clear, which drops the selection.
        var current = library.SelectedItem as CommandExample;
        var query = search.Text.Trim();
        // OrderBy is stable, so an exact name match (key 0) moves to the front while all other
        // matches keep catalogue order; for the query "sum", an entry named "SUM" comes first.
        var matches = entries.Where(entry => CommandExamples.Matches(entry, query))
            .OrderBy(entry => string.Equals(entry.Name, query, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ToArray();
        library.BeginUpdate();
        try
        {
            library.Items.Clear();
            library.Items.AddRange(matches);
            // An exact name match ranks first and takes the selection; otherwise
            // the previous selection is kept when it is still listed.
            if (matches.Length != 0)
                library.SelectedIndex = current != null && matches.Contains(current) &&
                    !string.Equals(matches[0].Name, query, StringComparison.OrdinalIgnoreCase)
                        ? Array.IndexOf(matches, current) : 0;
        }
        finally { library.EndUpdate(); }
        // Called directly because an empty result sets no index, and the detail must still switch
        // to the no-hits text.
        ShowExample();
    }

    private void ShowExample()
    {
        var current = library.SelectedItem as CommandExample;
        detail.Text = current == null
            ? UiLanguage.Text("Keine Treffer. Suche z. B. nach Text, SUM oder Arbeitsblatt.")
            : current.Category + Environment.NewLine + current.Description;
        example.Text = current == null ? "" : current.Prompt;
        insert.Enabled = current != null;
        // Only formula entries can be prepared as a cell formula.
        writeFormula.Enabled = current != null && current.IsFormula;
    }

    // The first actions are intentionally safe to inspect: either fill the
    // command box or prepare a formula. Nothing is executed without Enter.
    private void UseSelected(bool asFormula)
    {
        var current = library.SelectedItem as CommandExample;
        if (current == null || (asFormula && !current.IsFormula)) return;
        // Formula mode prefixes the active cell: with activeCell "D2" and a prompt "=SUM(B2:B20)"
        // the input becomes "D2 =SUM(B2:B20)".
        input.Text = asFormula ? activeCell + " " + current.Prompt : current.Prompt;
        // Resets recall, so the next Up starts again from the newest history entry.
        historyPosition = history.Count;
        input.Focus();
        input.SelectionStart = input.TextLength;
        SetFeedback("Vorschlag übernommen. Prüfe Ziel und Werte vor dem Ausführen.", false);
    }

    private void RefreshSuggestion()
    {
        SetSuggestion(CommandExamples.Suggest(input.Text, entries));
    }

    private void SetSuggestion(CommandExample? example)
    {
        suggestion = example;
        // The "Tab · " prefix advertises the key that accepts the suggestion.
        suggestionButton.Text = example == null ? "" : "Tab · " + example.Prompt;
        suggestionButton.AccessibleName = example == null
            ? "" : string.Format(UiLanguage.Text("Beispiel übernehmen: {0}"), example.Prompt);
        suggestionButton.Visible = example != null;
    }

    private void UseSuggestion()
    {
        if (suggestion == null) return;
        // Setting the text fires TextChanged, which may compute a new suggestion; the
        // SetSuggestion(null) below hides it again.
        input.Text = suggestion.Prompt;
        input.Select(input.TextLength, 0);
        input.Focus();
        SetSuggestion(null);
        SetFeedback("Beispiel übernommen. Passe Ziel und Werte an. Enter führt es aus.", false);
    }

    private void SearchEnter(Control control)
    {
        control.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Return) return;
            // SuppressKeyPress keeps Enter from going any further once the selection has been
            // copied.
            UseSelected(false); e.SuppressKeyPress = true;
        };
    }

    private void Submit()
    {
        var prompt = input.Text.Trim();
        if (prompt.Length == 0) return;
        // A submission equal to the previous one is not stored twice; non-adjacent repeats are.
        if (history.Count == 0 || history[history.Count - 1] != prompt) history.Add(prompt);
        // Beyond 100 entries the oldest is dropped.
        if (history.Count > 100) history.RemoveAt(0);
        // Submitting returns recall to the new, empty line.
        historyPosition = history.Count; draft = "";
        var reply = execute(prompt);
        Record(prompt, reply);
        // Previews and errors keep the command and caret in place, so the
        // command can be corrected or applied right away.
        if (!reply.Error && !reply.Preview) input.Clear();
        else { input.SelectionStart = input.TextLength; if (reply.Preview) SetSuggestion(null); }
        // These German texts act as keys; SetFeedback translates them for display.
        SetFeedback(reply.Error
            ? "Eingabe prüfen. Der Befehl bleibt zur Korrektur stehen."
            : reply.Preview ? "Vorschau geprüft. Entferne das ? zum Anwenden."
            : DefaultFeedback, reply.Error);
        // Focus returns to the input, which may have moved to the run button on a click.
        input.Focus();
    }

    /// <summary>
    /// Internal, so the owner can write results to the transcript without going through Submit.
    /// </summary>
    internal void Record(string prompt, ConsoleReply reply)
    {
        // The first submission is the transcript's starting point. Until then,
        // examples explain the dialog instead of showing a large, empty text box.
        if (!hasRun) { emptyHistory.Hide(); log.Show(); hasRun = true; }
        Append("› " + prompt + Environment.NewLine, Accent);
        Append(reply.Text + Environment.NewLine + Environment.NewLine,
            reply.Error ? ErrorColor : Ink);
        // With TextLength 61000 the search starts at 11000, and everything before the first line
        // break from there is deleted. Roughly the last 50000 characters remain, starting at a
        // line boundary; with no break, the cut falls at 11000.
        if (log.TextLength > 60000)
        {
            // Trim the oldest output to keep the transcript bounded.
            // The rich text box stores each line break as a bare \n.
            var cut = log.Text.IndexOf('\n', log.TextLength - 50000);
            if (cut < 0) cut = log.TextLength - 50000;
            log.Select(0, cut); log.SelectedText = "";
        }
        // The caret moves to the end and the view scrolls there, so the newest output is visible.
        log.Select(log.TextLength, 0); log.ScrollToCaret();
    }

    private void Append(string text, Color color)
    {
        // Placing the caret at the end and setting SelectionColor makes the appended text take
        // that color.
        log.Select(log.TextLength, 0);
        log.SelectionColor = color;
        // Text over 12000 characters keeps its first 11999, followed by an ellipsis and a line
        // break.
        log.AppendText(text.Length > 12000 ? text.Substring(0, 11999) + "…" + Environment.NewLine : text);
    }

    private void Recall(object? sender, KeyEventArgs e)
    {
        // Only unmodified Up and Down recall, and only when something has been submitted.
        if ((e.KeyCode != Keys.Up && e.KeyCode != Keys.Down) || e.Modifiers != Keys.None || history.Count == 0) return;
        // The unsent text is saved only while on the new line, so browsing never overwrites the
        // draft and Down there keeps the typed text.
        if (historyPosition == history.Count) draft = input.Text;
        // Clamped to 0..history.Count. With three entries and position 3, Up shows history[2];
        // Down at 3 stays at 3 and restores the draft; Up at 0 stays at 0.
        historyPosition = Math.Max(0, Math.Min(history.Count, historyPosition +
            (e.KeyCode == Keys.Up ? -1 : 1)));
        input.Text = historyPosition == history.Count ? draft : history[historyPosition];
        input.SelectionStart = input.TextLength; e.SuppressKeyPress = true;
    }

    private void SetFeedback(string text, bool error)
    {
        // The untranslated key is stored so the message can be retranslated later.
        feedbackMessage = text;
        feedbackError = error;
        feedback.Text = UiLanguage.Text(text);
        feedback.ForeColor = error ? ErrorColor : Muted;
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Enter in the search box or library copies the selected example instead of reaching
        // AcceptButton and running the input.
        if (keyData == Keys.Return && (search.Focused || library.Focused))
        {
            UseSelected(false); return true;
        }
        return base.ProcessDialogKey(keyData);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Tab accepts a suggestion only from the input while one is shown; otherwise it moves
        // focus as usual.
        if (keyData == Keys.Tab && input.Focused && suggestion != null)
        {
            UseSuggestion(); return true;
        }
        // Ctrl+F jumps to the search box and Ctrl+L to the input, each with its text selected.
        if (keyData == (Keys.F | Keys.Control)) { search.Focus(); search.SelectAll(); return true; }
        if (keyData == (Keys.L | Keys.Control)) { input.Focus(); input.SelectAll(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
