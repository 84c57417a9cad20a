/*
 * Tests the chart preview, the command bar, the separate command window, suggestion ranking and
 * the free-wording rewriter. The window tests run inside the shared WindowFixture and reach
 * private members by name. Commands are typed into text boxes and run through RunCommandBar or the
 * window's Run button, and keys are raised through the protected OnKeyDown or ProcessCmdKey. Chart
 * data comes from the private ReadChartData, whose two output arguments are read back from the
 * argument array. The last two tests need no window: they call CommandExamples and
 * CommandUnderstanding directly on a book built in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace wellavel.Tests
{
    // Chart preview, command bar and command window, examples and free wording.
    [Collection("Window")]
    public sealed class ConsoleTests
    {
        private readonly WindowFixture fixture;
        public ConsoleTests(WindowFixture fixture) { this.fixture = fixture; }

        private static void Fresh(Workspace w, string rows) { WindowFixture.NewBook(w); WindowFixture.Call(w, "PasteData", new DataObject(DataFormats.UnicodeText, rows), false); }
        private const string Orders = "Kunde\tStatus\tBetrag\r\nAlpha\tOffen\t120\r\nBeta\tErledigt\t80\r\nGamma\tOffen\t310\r\nGamma\tOffen\t310";
        /// <summary>
        /// Searches nested controls by name and requires exactly one match.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control { return (T)root.Controls.Find(name, true).Single(); }
        /// <summary>
        /// OnKeyDown is protected, so reflection raises the key as if it had been pressed.
        /// </summary>
        private static void Key(Control control, Keys key) { typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { new KeyEventArgs(key) }); }
        /// <summary>
        /// Builds the private nested CellArea from a first and a last cell key.
        /// </summary>
        private static object Area(int first, int last) { return Activator.CreateInstance(typeof(Workspace).GetNestedType("CellArea", BindingFlags.NonPublic), first, last); }
        /// <summary>
        /// Flattens ReadChartData's result into one array: the category labels first, then each
        /// series as name=values, where a missing value joins as an empty item.
        /// </summary>
        private static string[] Chart(Workspace w, int first, int last)
        {
            // Slots 1 and 2 receive the labels and the series list when the method returns.
            var args = new object[] { Area(first, last), null, null };
            typeof(Workspace).GetMethod("ReadChartData", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(w, args);
            return ((string[])args[1]).Concat(((List<Tuple<string, double?[]>>)args[2]).Select(m => m.Item1 + "=" + string.Join(",", m.Item2))).ToArray();
        }
        /// <summary>
        /// Reflection wraps the thrown exception in TargetInvocationException, so the message
        /// checked is the inner one.
        /// </summary>
        private static string ChartError(Workspace w, int first, int last) { return Assert.Throws<TargetInvocationException>(() => Chart(w, first, last)).InnerException.Message; }

        [Fact]
        public void ChartPreviewPlotsTheSelectedRangeAsColumnsLinesOrBars()
        {
            fixture.Run(w =>
            {
                // Four columns over three months; Feb has no Umsatz, and Notiz holds only text.
                Fresh(w, "Monat\tUmsatz\tKosten\tNotiz\r\nJan\t10\t4\tx\r\nFeb\t\t5\ty\r\nMär\t30\t6\tz");
                // Selects A1:D4 before opening the chart, which then appears among the window's
                // owned forms.
                WindowFixture.Call(w, "SelectKeyboardArea", Area(0, Book.Key(3, 3)));
                WindowFixture.Call(w, "ShowChart");
                var dialog = w.OwnedForms.Single(form => form.Controls.OfType<Chart>().Any());
                try
                {
                    var chart = dialog.Controls.OfType<Chart>().Single();
                    var types = dialog.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<ComboBox>().Single();
                    // The text column Notiz is left out; the gap in Umsatz stays a point, marked empty.
                    Assert.Equal(new[] { "Umsatz", "Kosten" }, chart.Series.Select(s => s.LegendText));
                    Assert.Equal(new[] { "Jan", "Feb", "Mär" }, chart.Series[1].Points.Select(p => p.AxisLabel));
                    Assert.Equal(new[] { 4.0, 5, 6 }, chart.Series[1].Points.Select(p => p.YValues[0]));
                    // Only the Feb point of Umsatz is empty.
                    Assert.Equal(new[] { false, true, false }, chart.Series[0].Points.Select(p => p.IsEmpty));
                    var modes = new[] { SeriesChartType.Column, SeriesChartType.Line, SeriesChartType.Bar };
                    // Walking from Bar down to Column makes every assignment differ from the one
                    // before and leaves Column selected. Each type must apply to all series and
                    // keep all three points.
                    for (int mode = 2; mode >= 0; mode--)
                    {
                        types.SelectedIndex = mode;
                        Assert.True(chart.Series.All(s => s.ChartType == modes[mode] && s.Points.Count == 3), modes[mode].ToString());
                    }
                }
                finally { dialog.Close(); }
            });
        }

        [Fact]
        public void ChartDataTakesLabelsSeriesAndVisibleRowsByTheirRules()
        {
            fixture.Run(w =>
            {
                // A numeric first column is a series and the rows are labelled; a heading-less
                // column is named by its letter; one visible row of numbers is turned on its side.
                Fresh(w, "Menge\t\r\n1\t2\r\n3\t4");
                // For A1:B3, Menge holds numbers, so it becomes a series and the rows are labelled
                // Zeile 2 and Zeile 3; B has no heading and is named B.
                Assert.Equal(new[] { "Zeile 2", "Zeile 3", "Menge=1,3", "B=2,4" }, Chart(w, 0, Book.Key(2, 1)));
                // A1:B2 has a single data row, so the headings become the labels and the row
                // becomes one series named Wert.
                Assert.Equal(new[] { "Menge", "B", "Wert=1,2" }, Chart(w, 0, Book.Key(1, 1)));
                // A date column gives the labels; long labels are cut to 49 characters and "…".
                var cells = new Dictionary<int, Cell> { { Book.Key(1, 0), new Cell { Text = "45000", Format = "dd.MM.yyyy" } }, { Book.Key(2, 0), new Cell { Text = "'" + new string('x', 60) } } };
                WindowFixture.Call(w, "ApplyCells", cells);
                var read = Chart(w, 0, Book.Key(2, 1));
                // The first label shows the date as formatted, and the long text is shortened to
                // 49 x characters plus the ellipsis.
                Assert.Equal(new[] { "15.03.2023", new string('x', 49) + "…", "B=2,4" }, read);
                // Rows hidden by a filter are skipped.
                WindowFixture.Call(w, "RunConsolePrompt", "filter B > 3");
                // B > 3 leaves only the row holding 4, so only its label and value remain.
                Assert.Equal(new[] { read[1], "B=4" }, Chart(w, 0, Book.Key(2, 1)));
                WindowFixture.Call(w, "RunConsolePrompt", "filter B > 9");
                Assert.Contains("keine sichtbaren", ChartError(w, 0, Book.Key(2, 1)));
                WindowFixture.Call(w, "RunConsolePrompt", "filter aus");
                // Ten columns A to J, the area from key 0 to 1, and 502 rows all fail with the
                // same message about nine columns.
                Assert.Contains("neun Spalten", ChartError(w, 0, Book.Key(2, 9)));
                Assert.Contains("neun Spalten", ChartError(w, 0, 1));
                Assert.Contains("neun Spalten", ChartError(w, 0, Book.Key(501, 1)));
                // D1:E3 is empty, so there is nothing numeric to plot.
                Assert.Contains("keine Zahlenwerte", ChartError(w, Book.Key(0, 3), Book.Key(2, 4)));
            });
        }

        [Fact]
        public void CommandBarRunsAndReportsResultErrorAndPreview()
        {
            fixture.Run(w =>
            {
                Fresh(w, Orders);
                var input = WindowFixture.Field<TextBox>(w, "commandInput"); var feedback = WindowFixture.Field<Label>(w, "commandFeedback");
                // Types the text, runs the bar and returns the feedback label's text.
                Func<string, string> run = text => { input.Text = text; WindowFixture.Call(w, "RunCommandBar"); return feedback.Text; };
                // Success starts with ✓, names the undo shortcut, clears the input and leaves 310
                // in C2.
                Assert.StartsWith("✓", run("sortiere A1:C5 nach Betrag absteigend"));
                Assert.Contains("Strg+Z macht das rückgängig.", feedback.Text);
                Assert.Equal(new[] { "", "310" }, new[] { input.Text, WindowFixture.Field<Sheet>(w, "sheet").Read(Book.Key(1, 2)).Text });
                // Going to a cell changes no data, so no undo hint is given.
                Assert.DoesNotContain("Strg+Z", run("zu C3"));
                // A reply of several lines shows its first line and points to the window.
                Assert.Contains("Mehr im Befehlsfenster", run("statistik C2:C5"));
                // A preview starts with ◌; an unknown prompt starts with ⚠ and keeps its text in
                // the input for correction.
                Assert.StartsWith("◌", run("ersetze? \"Offen\" durch \"Neu\" in B2:B5"));
                Assert.True(run("gibt es nicht").StartsWith("⚠") && input.Text == "gibt es nicht");
                // The result stays until the next keystroke.
                input.Text = ""; Assert.StartsWith("⚠", feedback.Text);
                input.Text = "z"; Assert.DoesNotContain("⚠", feedback.Text);
            });
        }

        [Fact]
        public void CommandBarSuggestsAndBrowsesHistoryWithTheDraftKept()
        {
            fixture.Run(w =>
            {
                Fresh(w, Orders);
                var input = WindowFixture.Field<TextBox>(w, "commandInput"); var feedback = WindowFixture.Field<Label>(w, "commandFeedback");
                input.Focus(); input.Text = "=su";
                // =su suggests the SUM example together with its Tab hint.
                Assert.Contains("Tab übernimmt: =SUM(B2:B20)", feedback.Text);
                // Tab through ProcessCmdKey is consumed (true) and copies the suggestion into the
                // bar.
                Assert.True((bool)typeof(Workspace).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Keys) }, null).Invoke(w, new object[] { Keys.Tab }));
                Assert.Equal("=SUM(B2:B20)", input.Text);
                // With a space only a suggestion starting with the typed text stays, and a free
                // wording the program understands shows its reading instead.
                input.Text = "filter Q"; Assert.DoesNotContain("Tab", feedback.Text);
                input.Text = "zeige nur offene"; Assert.True(feedback.Text.Contains("Verstanden als: filter B=Offen") && !feedback.Text.Contains("Tab"));
                // Repeats are kept once and blank input not at all; Down on the new line keeps it.
                foreach (var prompt in new[] { "zu B2", "zu C3", "zu C3", "   " }) { input.Text = prompt; WindowFixture.Call(w, "RunCommandBar"); }
                input.Text = "Entwurf";
                var seen = new List<string>();
                // Up from the draft gives zu C3, then zu B2, and stays on the oldest entry. Down
                // walks back and then restores the draft, where a further Down stays put.
                foreach (var key in new[] { Keys.Up, Keys.Up, Keys.Up, Keys.Down, Keys.Down, Keys.Down }) { Key(input, key); seen.Add(input.Text); }
                Assert.Equal(new[] { "zu C3", "zu B2", "zu B2", "zu C3", "Entwurf", "Entwurf" }, seen);
                input.Text = "neu"; Key(input, Keys.Down);
                Assert.Equal("neu", input.Text); input.Text = "";
            });
        }

        [Fact]
        public void CommandWindowRunsPromptsBrowsesHistoryAndSearchesTheLibrary()
        {
            fixture.Run(w =>
            {
                Fresh(w, Orders);
                WindowFixture.Call(w, "ShowCommandWindow");
                var console = WindowFixture.Field<CommandConsole>(w, "commandWindow");
                try
                {
                    // Controls are found by their Name, searching nested panels.
                    var input = Find<TextBox>(console, "CommandInput"); var run = Find<Button>(console, "RunCommand");
                    var log = Find<RichTextBox>(console, "CommandTranscript"); var state = Find<Label>(console, "CommandFeedback");
                    input.Text = "=SUM(C2:C5)"; run.PerformClick();
                    // The transcript echoes the prompt after › and puts the result 820 = 120 + 80
                    // + 310 + 310 on the next line; success empties the input.
                    Assert.True(log.Text.Contains("› =SUM(C2:C5)\n820") && input.Text == "");
                    input.Text = "gibt es nicht"; run.PerformClick();
                    // A failed prompt stays in the input, and the state label asks to check the
                    // input.
                    Assert.True(input.Text == "gibt es nicht" && state.Text.StartsWith("Eingabe prüfen"));
                    // The bar writes into the open window's transcript too.
                    WindowFixture.Field<TextBox>(w, "commandInput").Text = "zu B2"; WindowFixture.Call(w, "RunCommandBar");
                    Assert.Contains("› zu B2", log.Text);
                    // Two steps back from the draft reach =SUM(C2:C5); two steps forward bring the
                    // draft back.
                    input.Text = "Entwurf"; Key(input, Keys.Up); Key(input, Keys.Up);
                    Assert.Equal("=SUM(C2:C5)", input.Text);
                    Key(input, Keys.Down); Key(input, Keys.Down); Assert.Equal("Entwurf", input.Text);
                    input.Text = "neu"; Key(input, Keys.Down); Assert.Equal("neu", input.Text);
                    input.Text = "sortie";
                    var suggestion = Find<Button>(console, "CommandSuggestion");
                    // sortie shows the sort example on the suggestion button, prefixed with its
                    // Tab hint.
                    Assert.StartsWith("Tab · sortiere A1:D200", suggestion.Text);
                    input.Focus();
                    // The console's ProcessCmdKey takes a Message and a Keys value; Tab accepts
                    // the suggestion and hides the button.
                    Assert.True((bool)typeof(CommandConsole).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(console, new object[] { new Message(), Keys.Tab }));
                    Assert.True(input.Text.StartsWith("sortiere A1:D200") && !suggestion.Visible);
                    // Every search word must match; a miss says so; Enter in the search takes the
                    // selected example into the input.
                    var search = Find<TextBox>(console, "LibrarySearch"); var library = Find<ListBox>(console, "CommandLibrary");
                    // Zeilen Daten keeps only examples that match both words.
                    search.Text = "Zeilen Daten";
                    var names = library.Items.Cast<CommandExample>().Select(e => e.Name).ToList();
                    Assert.True(names.Contains("Zeilen sortieren") && !names.Contains("Statistik anzeigen") && !names.Contains("Zeilen filtern"), string.Join("|", names));
                    // A word that matches nothing empties the list, and a Keine Treffer label
                    // appears beside the insert button.
                    search.Text = "Zeilen xyzzy"; Assert.Equal(0, library.Items.Count);
                    Assert.Contains(Find<Button>(console, "InsertExample").Parent.Controls.OfType<Label>(), label => label.Text.StartsWith("Keine Treffer"));
                    // Enter in the search inserts the selected function example and reports it in
                    // the state label.
                    search.Text = "TEXTJOIN"; Key(search, Keys.Return);
                    Assert.True(input.Text.StartsWith("=TEXTJOIN(") && state.Text.StartsWith("Vorschlag übernommen"));
                }
                finally { console.Close(); }
            });
        }

        [Fact]
        public void SuggestionsRankPromptsFunctionsAndCommandWords()
        {
            // Runs without a window: Suggest picks a canonical example for the typed text, or null
            // when nothing fits.
            var all = CommandExamples.Canonical().ToList();
            Func<string, string> suggest = text => CommandExamples.Suggest(text, all)?.Prompt;
            // su and =su both reach the SUM example, and the German word runden reaches ROUND.
            Assert.Equal("=SUM(B2:B20)", suggest("su"));
            Assert.Equal("=SUM(B2:B20)", suggest("=su"));
            Assert.Equal("=ROUND(12.345,2)", suggest("runden"));
            Assert.Equal("filter aus", suggest("filter Q"));
            // A single letter, a prompt that is already complete, and su( get no suggestion.
            Assert.Null(suggest("s"));
            Assert.Null(suggest("filter aus"));
            Assert.Null(suggest("su("));
            // A lone space matches every example.
            Assert.True(all.All(e => CommandExamples.Matches(e, " ")));
        }

        [Theory]
        [InlineData("bitte rückgängig", "rückgängig")]
        [InlineData("rückgängig filter", null)]
        [InlineData("gehe zu c3", "zu C3")]
        [InlineData("gehe zu A1:B2", null)]
        [InlineData("neues blatt Bericht", "neu Bericht")]
        [InlineData("neues blatt", null)]
        [InlineData("speichere als excel", "exportiere xlsx")]
        [InlineData("sortiere", "sortiere A1:E5 nach A aufsteigend")]
        [InlineData("die größten zuerst", "sortiere A1:E5 nach A absteigend")]
        [InlineData("zeige Betrag über 1.000", "filter C > 1000")]
        [InlineData("zeige Betrag unter 2,5", "filter C < 2.5")]
        [InlineData("zeige Betrag größer als viel", null)]
        [InlineData("zeige Betrag != 100!", "filter C <> 100")]
        [InlineData("summe betrag wo status != offen", "=SUMIFS(C2:C5,B2:B5,\"<>Offen\")")]
        [InlineData("zeige Kunde nicht leer", "filter A nicht leer")]
        [InlineData("zeige spalte d leer", "filter D leer")]
        [InlineData("Betrag zwischen 100 und 300", "filter C zwischen 100 und 300")]
        [InlineData("Betrag zwischen 100", null)]
        [InlineData("zeige nur vertrag", "filter B=Verträge")]
        [InlineData("zeige nur unbekannt", null)]
        [InlineData("zeige über 120", "filter C > 120")]
        [InlineData("zeige offener betrag größer als 1", "filter E > 1")]
        [InlineData("anzahl offen", "=COUNTIF(B2:B5,\"Offen\")")]
        [InlineData("summe betrag offen", "=SUMIFS(C2:C5,B2:B5,\"Offen\")")]
        [InlineData("anzahl kunde", "=COUNTA(A2:A5)")]
        [InlineData("fülle Prüfer mit a;b", "blatt: Prüfer=\"a;b\"")]
        [InlineData("fülle mit x", null)]
        [InlineData("ersetze Offen durch Neu in Status", "ersetze \"Offen\" durch \"Neu\" in B2:B5")]
        [InlineData("ersetze durch Neu", null)]
        [InlineData("gruppiere nach Kunde", "gruppiere A1:E5 nach A mit anzahl")]
        [InlineData("gruppiere nach Kunde mit summe", null)]
        [InlineData("gruppiere nach kunde summe betrag", "gruppiere A1:E5 nach A mit summe C")]
        [InlineData("duplikate in A1:B3 entfernen", "entferne duplikate in A1:B3")]
        [InlineData("sotiere nach betarg", "sortiere A1:E5 nach C aufsteigend")]
        public void FreeWordingBecomesACommandOrNothing(string prompt, string expected)
        {
            // A standalone book with five headings, so the expected commands can name columns A to
            // E and data rows 2 to 5 without a window.
            var book = new Book(); var sheet = book.Sheets[0]; var calculator = new Calculator(book);
            // Prüfer and Offener Betrag are partly empty, which the leer and nicht leer cases rely
            // on; Verträge appears only in Status.
            var rows = new[] { "Kunde|Status|Betrag|Prüfer|Offener Betrag", "Alpha|Offen|120||5", "Beta|Erledigt|80|G.A.|", "Gamma|Offen|310||", "Gamma|Verträge|310||" };
            for (int row = 0; row < rows.Length; row++)
                for (int column = 0; column < 5; column++) sheet.Write(Book.Key(row, column), new Cell { Text = rows[row].Split('|')[column] });
            // Context hands the rewriter the sheet and a display function, and the result is
            // either one canonical command or null. For example, 1.000 is read as 1000 and 2,5 as
            // 2.5, and != becomes <>. vertrag matches the value Verträge in column B, offener
            // betrag picks E rather than C, and the misspelt sotiere nach betarg still sorts by C.
            Assert.Equal(expected, CommandUnderstanding.Rewrite(prompt, CommandUnderstanding.Context(sheet, key => calculator.Display(sheet, key))));
            // Commands that read headings or ranges need the sheet's data.
            if (expected != null && expected.StartsWith("sortiere")) Assert.Null(CommandUnderstanding.Rewrite(prompt, null));
        }
    }
}
