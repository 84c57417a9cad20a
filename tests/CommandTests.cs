/*
 * Drives typed commands through the workspace's private RunConsolePrompt, using the shared
 * WindowFixture to reach private methods and fields by name. The tests check the resulting cells,
 * displayed values, grid row visibility, address box and replies. Every test except the F4 one
 * starts from Fresh, which opens a new book and pastes a heading row plus four order rows, the
 * last two identical. The small helpers read back the state the previous prompt left: the active
 * sheet's stored text, the calculator's displayed value or a grid row's visibility. Rows and
 * columns are zero-based and go through Book.Key.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace wellavel.Tests
{
    // Typed commands through the program's own dispatch (RunConsolePrompt → ExecutePrompt).
    [Collection("Window")]
    public sealed class CommandTests
    {
        private readonly WindowFixture fixture;
        public CommandTests(WindowFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Pasted rows: the headings Kunde, Status and Betrag, then Alpha Offen 120, Beta Erledigt
        /// 80 and Gamma Offen 310 twice. The duplicate Gamma row is what the duplicate-removal and
        /// grouping checks count on.
        /// </summary>
        private static void Fresh(Workspace w)
        {
            WindowFixture.NewBook(w);
            WindowFixture.Call(w, "PasteData", new DataObject(DataFormats.UnicodeText, "Kunde\tStatus\tBetrag\r\nAlpha\tOffen\t120\r\nBeta\tErledigt\t80\r\nGamma\tOffen\t310\r\nGamma\tOffen\t310"), false);
        }
        /// <summary>
        /// Casts the reply of RunConsolePrompt; tests read its Error, Preview and Text.
        /// </summary>
        private static ConsoleReply Run(Workspace w, string prompt) { return (ConsoleReply)WindowFixture.Call(w, "RunConsolePrompt", prompt); }
        private static Sheet Active(Workspace w) { return WindowFixture.Field<Sheet>(w, "sheet"); }
        /// <summary>
        /// Stored text, so formulas and leading apostrophes appear exactly as written.
        /// </summary>
        private static string Text(Workspace w, int row, int column) { return Active(w).Read(Book.Key(row, column)).Text; }
        /// <summary>
        /// Displayed value from the calculator, which evaluates formulas, so =SUM(C2:C3) reads as
        /// 200.
        /// </summary>
        private static string Shown(Workspace w, int row, int column) { return WindowFixture.Field<Calculator>(w, "calculator").Display(Active(w), Book.Key(row, column)); }
        private static bool Visible(Workspace w, int row) { return WindowFixture.Field<DataGridView>(w, "grid").Rows[row].Visible; }

        [Fact]
        public void FiltersByNumberEnglishAndGermanWording()
        {
            fixture.Run(w =>
            {
                Fresh(w);
                // Betrag > 100 keeps Alpha (120) and Gamma (310) and hides Beta (80).
                Assert.False(Run(w, "filter Betrag > 100").Error);
                Assert.True(Visible(w, 1) && !Visible(w, 2) && Visible(w, 3));
                Assert.False(Run(w, "filter aus").Error);
                // The match ignores case: only Erledigt contains erl, so the other three data rows
                // are hidden.
                Assert.Contains("3 rows hidden", Run(w, "filter rows by Status contains erl").Text);
                Assert.True(!Visible(w, 1) && Visible(w, 2));
                // German wording that names column B directly gives the same filter as
                // Status=Offen.
                Assert.Contains("Spalte B enthält", Run(w, "Filtere Zeilen in Spalte B nach Offen").Text);
                Assert.True(Visible(w, 1) && !Visible(w, 2));
                Assert.False(Run(w, "filter aus").Error);
            });
        }

        [Fact]
        public void SortReplaceAndDuplicates()
        {
            fixture.Run(w =>
            {
                Fresh(w);
                // Descending by Betrag gives 310, 310, 120, 80 below the heading, which stays in
                // row 0.
                Assert.False(Run(w, "sortiere A1:C5 nach Betrag absteigend").Error);
                Assert.Equal(new[] { "Kunde", "310", "80" }, new[] { Text(w, 0, 0), Text(w, 1, 2), Text(w, 4, 2) });
                // The question mark only previews: after the sort, three cells in B2:B5 hold
                // Offen, and B2 is still unchanged.
                var preview = Run(w, "ersetze? \"Offen\" durch \"Neu\" in B2:B5");
                Assert.True(preview.Preview && preview.Text.Contains("3 Zellen") && Text(w, 1, 1) == "Offen");
                Assert.False(Run(w, "ersetze \"Offen\" durch \"Neu\" in B2:B5").Error);
                Assert.Equal("Neu", Text(w, 1, 1));
                // After the replacement the two Gamma rows are identical; one is removed and the
                // rows close up, leaving row 5 empty.
                Assert.StartsWith("1 doppelte", Run(w, "entferne duplikate in A1:C5").Text);
                Assert.Equal("", Text(w, 4, 0));
            });
        }

        [Fact]
        public void FillsAndWrites()
        {
            fixture.Run(w =>
            {
                Fresh(w);
                // A Prüfer heading in D1 and the value Alt in D3 let the fill-only-empty case be
                // told apart from the fill-all case.
                WindowFixture.Call(w, "ChangeText", Book.Key(0, 3), "Prüfer"); WindowFixture.Call(w, "ChangeText", Book.Key(2, 3), "Alt");
                // alle? previews filling all four data cells of column D without writing D2.
                var preview = Run(w, "alle?: Prüfer=G.A.");
                Assert.True(preview.Preview && preview.Text.Contains("4 Zellen") && Text(w, 1, 3) == "");
                // blatt leer fills only the empty cells D2, D4 and D5, keeping Alt in D3.
                Assert.Contains("3 Zellen", Run(w, "blatt leer: Prüfer=X").Text);
                Assert.Equal(new[] { "X", "Alt" }, new[] { Text(w, 1, 3), Text(w, 2, 3) });
                Run(w, "rückgängig");
                // Typographic quotes name the column; all four cells on the one sheet are filled,
                // Alt included, because the earlier X fill was undone.
                Assert.Contains("4 Zellen auf 1 Blatt", Run(w, "Fülle über alle Tabellenblätter die Spalte „Prüfer“ mit „K.M.“").Text);
                // A text fill keeps the leading zeros by storing '0017.
                Assert.Contains("2 Zellen", Run(w, "Fülle Y2:Y3 mit Text \"0017\"").Text);
                // A whole-column fill runs down the four data rows, Z2 to Z5.
                Assert.Contains("4 Zellen", Run(w, "Fülle in Spalte Z \"x\" ein").Text);
                // The formula is stored with a leading =, 7 as typed, and the text =1 as '=1;
                // SUM(C2:C3) shows 120 + 80 = 200.
                Run(w, "Schreibe die Formel SUM(C2:C3) in E1"); Run(w, "Setze E2 auf 7"); Run(w, "Schreibe Text \"=1\" in E3");
                Assert.Equal(new[] { "K.M.", "'0017", "x", "=SUM(C2:C3)", "200", "7", "'=1" },
                    new[] { Text(w, 1, 3), Text(w, 2, 24), Text(w, 4, 25), Text(w, 0, 4), Shown(w, 0, 4), Text(w, 1, 4), Text(w, 2, 4) });
                // Undo reverses only the last write, E3; redo answers with a message containing
                // wiederholt.
                Assert.Contains("rückgängig", Run(w, "rückgängig").Text);
                Assert.Equal("", Text(w, 2, 4));
                Assert.Contains("wiederholt", Run(w, "wiederholen").Text);
            });
        }

        [Fact]
        public void NewSheetCopyGoToAndSwitch()
        {
            fixture.Run(w =>
            {
                Fresh(w);
                // One prompt chains two steps: the new sheet Kopie becomes active and A1:C2 lands
                // at B2:D3. As a result B2 shows Kunde and D3 shows 120.
                Assert.False(Run(w, "Erstelle ein neues Tabellenblatt namens Kopie und kopiere A1:C2 nach B2").Error);
                Assert.Equal(new[] { "Kopie", "Kunde", "120" }, new[] { Active(w).Name, Shown(w, 1, 1), Shown(w, 2, 3) });
                // Switching accepts both the short blatt form and a quoted name; an unknown sheet
                // name is an error.
                Assert.Contains("Sheet 1", Run(w, "blatt Sheet 1").Text);
                Assert.Contains("Kopie", Run(w, "Wechsle zu Blatt \"Kopie\"").Text);
                Assert.Equal("Kopie", Active(w).Name);
                // zu moves the cursor, and the address box then reads C3.
                Assert.False(Run(w, "zu C3").Error);
                Assert.Equal("C3", WindowFixture.Field<TextBox>(w, "address").Text);
                Assert.True(Run(w, "blatt Fehlt").Error);
            });
        }

        [Fact]
        public void SheetObjectsAndGrouping()
        {
            fixture.Run(w =>
            {
                Fresh(w);
                // Summen is first defined over C2:C5 and then redefined to C2:C3. Each prompt must
                // succeed, and the prompt itself is the failure message.
                foreach (var prompt in new[] { "benenne C2:C5 als Summen", "ändere bereich C2:C3 als Summen", "tabelle A1:C5 als Verkauf",
                    "dropdown B2:B5 als Wahl mit Offen; Erledigt", "markiere C2:C5 als Hoch mit > 100", "erstelle pivot A1:C5 als Teams mit 1,3 und anzahl" })
                    Assert.False(Run(w, prompt).Error, prompt);
                // A bare formula prompt is evaluated; 200 = 120 + 80 proves the redefinition to
                // C2:C3 took effect.
                Assert.Equal("200", Run(w, "=SUM(Summen)").Text);
                var list = Run(w, "blattobjekte").Text;
                Assert.Contains("Benannter Bereich · Summen · C2:C3", list);
                Assert.Contains("Pivot-Auswertung · Teams", list);
                // Showing the range moves the cursor to its first cell, C2.
                Assert.False(Run(w, "zeige bereich Summen").Error);
                Assert.Equal("C2", WindowFixture.Field<TextBox>(w, "address").Text);
                // Grouping sums Betrag per customer in first-seen order, so Gamma is the third row
                // with 310 + 310 = 620.
                Assert.False(Run(w, "gruppiere A1:C5 nach Kunde mit summe Betrag").Error);
                Assert.Equal(new[] { "Gamma", "620" }, new[] { Shown(w, 3, 0), Shown(w, 3, 1) });
            });
        }

        [Fact]
        public void FreeWordingReadsTheSheetSwitchedTo()
        {
            fixture.Run(w =>
            {
                Fresh(w);
                // The second sheet gets only a Status column, so Status is column A there instead
                // of B.
                Run(w, "neu Zwei");
                WindowFixture.Call(w, "PasteData", new DataObject(DataFormats.UnicodeText, "Status\r\nOffen\r\nErledigt"), false);
                Run(w, "blatt Sheet 1");
                // The same free wording resolves its column against the active sheet: B on Sheet
                // 1, A on Zwei.
                Assert.Contains("filter B=Offen", Run(w, "zeige nur offene").Text);
                Run(w, "blatt Zwei");
                Assert.Contains("filter A=Offen", Run(w, "zeige nur offene").Text);
            });
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        public void CatalogExamplesRunInEveryLanguage(int language)
        {
            fixture.Run(w =>
            {
                Fresh(w);
                // Looks up a canonical example by name and takes its prompt in the given language,
                // so every language's wording must have the same effect.
                System.Func<string, string> example = name => LocalizedCommands.Example(CommandExamples.Canonical().Single(e => e.Name == name), language).Prompt;
                Assert.False(Run(w, example("Zeilen sortieren")).Error);
                Assert.Equal("310", Text(w, 1, 2));
                Assert.False(Run(w, example("Zellbereich füllen")).Error);
                // The fill example writes G.A. into Y2, and the undo example clears it again.
                Assert.Equal("G.A.", Text(w, 1, 24));
                Assert.False(Run(w, example("Letzte Änderung rückgängig machen")).Error);
                Assert.Equal("", Text(w, 1, 24));
                Assert.False(Run(w, example("Nach Zahlen filtern")).Error);
                // After the sort, row 4 holds 80; the number filter hides it and keeps the 310
                // row.
                Assert.True(!Visible(w, 4) && Visible(w, 1));
            });
        }

        [Fact]
        public void CommandBarPreviewMarksTheCellsACommandTouches()
        {
            fixture.Run(w =>
            {
                Fresh(w);
                var input = WindowFixture.Field<TextBox>(w, "commandInput");
                // Sets the command bar text and asks InCommandPreview whether the given cell is
                // highlighted; no command runs.
                System.Func<string, int, int, bool> marked = (text, row, column) => { input.Text = text; return (bool)WindowFixture.Call(w, "InCommandPreview", row, column); };
                // The sort preview marks data cells, C5 and B2 included, but not the heading C1,
                // even though the prompt names A1:B2.
                Assert.True(marked("sortiere A1:B2 nach Betrag absteigend", 4, 2) && marked("sortiere A1:B2 nach Betrag absteigend", 1, 1));
                Assert.False(marked("sortiere A1:B2 nach Betrag absteigend", 0, 2));
                Assert.True(marked("filter Status=Offen", 2, 1) && !marked("filter Status=Offen", 0, 1));
                // A column fill marks only its target column: A2 yes, B2 no.
                Assert.True(marked("filter C > 5", 3, 2) && marked("alle: Kunde=X", 1, 0) && !marked("alle: Kunde=X", 1, 1));
                input.Text = "";
            });
        }

        [Fact]
        public void F4CyclesTheReferenceAtTheCaret()
        {
            fixture.Run(w =>
            {
                var formula = WindowFixture.Field<TextBox>(w, "formula");
                // ProcessCmdKey is protected, so it is reached by reflection with its exact Keys
                // signature.
                var processCmdKey = typeof(Workspace).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Keys) }, null);
                formula.Focus();
                // Caret position 14 sits inside C3 of the sheet-qualified reference, while B2 is
                // inside a string literal.
                formula.Text = "=\"B2\"&'Q1 2'!C3+$D$4"; formula.Select(14, 0);
                // F4 is handled (true) and only the reference at the caret changes: C3 becomes
                // $C$3, while the quoted B2 and $D$4 stay.
                Assert.True((bool)processCmdKey.Invoke(w, new object[] { Keys.F4 }));
                Assert.Equal("=\"B2\"&'Q1 2'!$C$3+$D$4", formula.Text);
                // At the end of the text the caret is on $D$4, which cycles on to D$4 with the
                // column made relative.
                formula.Select(formula.TextLength, 0); processCmdKey.Invoke(w, new object[] { Keys.F4 });
                Assert.Equal("=\"B2\"&'Q1 2'!$C$3+D$4", formula.Text);
                WindowFixture.Call(w, "UpdateEditor");
                // The cell editor hands F4 to the same shortcut handler.
                var editor = new TextBox { Text = "=SUM(A1:B2)" }; editor.Select(6, 0);
                // Caret position 6 falls inside A1, so A1 becomes $A$1 and B2 is untouched.
                Assert.True((bool)WindowFixture.Call(w, "SpreadsheetEditorShortcut", editor, Keys.F4));
                Assert.Equal("=SUM($A$1:B2)", editor.Text);
            });
        }

        [Fact]
        public void InsertAndDeleteShiftFormulas()
        {
            fixture.Run(w =>
            {
                Fresh(w);
                // E1 mixes a range, an absolute reference, the spill reference C3#, a function
                // name containing digits, a string literal, and a reference qualified with the
                // sheet's own name.
                WindowFixture.Call(w, "ChangeText", Book.Key(0, 4), "=SUM(C2:C5)+$C$3+C3#+LOG10(C3)&\"C3\"&'Sheet 1'!C4");
                WindowFixture.Call(w, "Go", Book.Key(2, 0));
                // With A3 selected, a row is inserted at row 3: references from row 3 down move
                // one row, C2 stays, and both LOG10 and the quoted C3 are left alone.
                WindowFixture.Call(w, "ShiftSelectedAxis", true, false);
                Assert.Equal("=SUM(C2:C6)+$C$4+C4#+LOG10(C4)&\"C3\"&'Sheet 1'!C5", Text(w, 0, 4));
                // Deleting row index 3 removes row 4, where $C$4, C4# and C4 point, so they become
                // #REF!. C2:C6 shrinks back to C2:C5 and C5 moves up to C4.
                WindowFixture.Call(w, "ShiftAxis", true, 3, true);
                Assert.Equal("=SUM(C2:C5)+#REF!+#REF!+LOG10(#REF!)&\"C3\"&'Sheet 1'!C4", Text(w, 0, 4));
                // Inserting a column at A moves every column reference one to the right, and the
                // formula itself moves from E1 to F1.
                WindowFixture.Call(w, "ShiftAxis", false, 0, false);
                Assert.Equal("=SUM(D2:D5)+#REF!+#REF!+LOG10(#REF!)&\"C3\"&'Sheet 1'!D4", Text(w, 0, 5));
            });
        }
    }
}
