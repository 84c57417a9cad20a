/*
 * Builds the main spreadsheet window and holds the per-form state that the other parts of
 * Workspace read and write. The constructor stacks eight rows in a one-column table: title bar,
 * command bar, feedback line, toolbar, formula bar, grid surface, sheet tabs and status line. It
 * then wires their events, loads an empty Book and applies the interface language. The toolbar
 * builder makes every command item through two helpers, so every click goes through Guard. Several
 * of those items are kept in fields (undo, redo, the format toggles, the filter entries) so other
 * code can update them later.
 */
using System;
using System.Windows.Forms;

namespace wellavel
{
    internal sealed partial class Workspace : Form
    {
        private readonly System.Collections.Generic.Dictionary<int, int> mergeEnds = new System.Collections.Generic.Dictionary<int, int>();
        private readonly TextBox commandInput = new TextBox();
        private readonly Label commandPlaceholder = new Label();
        private readonly Label commandFeedback = new Label();
        private readonly Button commandRun = new Button();
        private readonly System.Collections.Generic.List<string> barHistory = new System.Collections.Generic.List<string>();
        private readonly System.Collections.Generic.List<CellArea> previewAreas = new System.Collections.Generic.List<CellArea>();
        private string barDraft = "";
        /// <summary>
        /// Keyed by Sheet, so each sheet keeps its own filter when the user switches tabs;
        /// frozenViews and positions below follow the same per-sheet pattern.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Sheet, SheetFilter>
            filters = new System.Collections.Generic.Dictionary<Sheet, SheetFilter>();
        private readonly System.Collections.Generic.HashSet<int> hiddenRows =
            new System.Collections.Generic.HashSet<int>();
        private readonly System.Collections.Generic.Dictionary<int, System.Drawing.Font> textFonts =
            new System.Collections.Generic.Dictionary<int, System.Drawing.Font>();
        private readonly LinkLabel demoBadge = new LinkLabel();
        private readonly System.Collections.Generic.HashSet<int> enlargedRows =
            new System.Collections.Generic.HashSet<int>();
        private int fullColumn = -1;
        /// <summary>
        /// Internal and not readonly, so code outside this class can point it somewhere other than
        /// License.UsagePath.
        /// </summary>
        internal string DemoUsagePath = License.UsagePath;
        private readonly Panel sheetSurface = new Panel { Margin = System.Windows.Forms.Padding.Empty };
        private readonly System.Collections.Generic.Dictionary<Sheet, int> frozenViews =
            new System.Collections.Generic.Dictionary<Sheet, int>();
        /// <summary>
        /// The form owns both fonts; cellFont also becomes the form's default font and the toolbar
        /// font.
        /// </summary>
        private readonly System.Drawing.Font cellFont = new System.Drawing.Font(
            "Segoe UI", 10f);
        private readonly System.Drawing.Font boldFont = new System.Drawing.Font(
            "Segoe UI", 10f, System.Drawing.FontStyle.Bold);
        private readonly Grid grid = new Grid();
        private readonly TextBox address = new TextBox(), formula = new TextBox();
        private readonly FlowLayoutPanel tabs = new FlowLayoutPanel();
        private readonly Label title = new Label(), status = new Label();
        /// <summary>
        /// Starts at (-1, -1), a point no cell address can match, so the first real address always
        /// differs from it.
        /// </summary>
        private System.Drawing.Point paintedAddress = new System.Drawing.Point(-1, -1);
        /// <summary>
        /// keyAnchor and fullColumn start at -1 rather than 0 so that the first row or column is
        /// not taken as an already-set value.
        /// </summary>
        private int keyAnchor = -1;
        private readonly System.Collections.Generic.Dictionary<Sheet, int> positions =
            new System.Collections.Generic.Dictionary<Sheet, int>();
        /// <summary>
        /// Creates the controls in row order, attaches each to its shell row, hooks the editing and
        /// closing events, and only then calls SetBook, so SetBook finds every control already in
        /// place.
        /// </summary>
        public Workspace()
        {   ClientSize = new System.Drawing.Size(1210, 750);
            MinimumSize = new System.Drawing.Size(820, 540);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = cellFont;
            // Takes the icon embedded in the running executable instead of loading a separate icon
            // file.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ForeColor = Ink;
            BackColor = Paper;
            var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1,
                RowCount = 8, Margin = System.Windows.Forms.Padding.Empty };
            // Rows 0 to 4 get fixed heights of 50, 50, 22, 42 and 42; rows 6 and 7 get 44 and 28
            // below.
            foreach (int height in new[] { 50, 50, 22, 42, 42 })
                shell.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            // Row 5 holds the sheet surface and takes whatever the fixed rows leave. Those rows
            // add up to 278, so at the initial 750-pixel client height the grid gets about 472
            // pixels.
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            Controls.Add(shell);

            var titleBar = new TableLayoutPanel { Dock = DockStyle.Fill,
                ColumnCount = 5, RowCount = 1, Margin = System.Windows.Forms.Padding.Empty, BackColor = Paper };
            // Five columns: 54 for the badge, a fixed width for the product name, the stretching
            // title, an auto-sized demo badge and 155 for the language picker.
            titleBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54));
            // The demo build shows the longer "wellavel Demo" name, so its column is wider.
            titleBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,
                License.DemoBuild ? 182 : 128));
            titleBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            titleBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            titleBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
            var productName = new Label { Text = License.DemoBuild ? "wellavel Demo" : "wellavel",
                Dock = DockStyle.Fill, ForeColor = Ink, Font = new System.Drawing.Font("Segoe UI Semibold", 14f), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            // The title label sits in the percent column, so long titles are cut off with an
            // ellipsis instead of pushing the demo badge or the language picker out.
            title.Dock = DockStyle.Fill;
            title.Padding = new System.Windows.Forms.Padding(12, 0, 10, 0); title.ForeColor = Muted;
            title.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            title.AutoEllipsis = true;
            titleBar.Controls.Add(new FoxBadge(36), 0, 0);
            titleBar.Controls.Add(productName, 1, 0); titleBar.Controls.Add(title, 2, 0);
            titleBar.Controls.Add(BuildDemoBadge(), 3, 0);
            titleBar.Controls.Add(BuildLanguagePicker(), 4, 0);
            shell.Controls.Add(titleBar, 0, 0);
            shell.Controls.Add(BuildCommandBar(), 0, 1);
            shell.Controls.Add(BuildCommandFeedback(), 0, 2);
            shell.Controls.Add(BuildToolbar(), 0, 3);

            var formulaBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3,
                RowCount = 1, Margin = System.Windows.Forms.Padding.Empty,
                Padding = new Padding(14, 8, 14, 6), BackColor = FoxTheme.Surface };
            // Address box 93 wide, the ƒx label 39, and the formula box takes the rest.
            formulaBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 93));
            formulaBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 39));
            formulaBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            address.Name = "CellAddress";
            formula.Name = "FormulaInput";
            address.Dock = formula.Dock = DockStyle.Fill;
            address.Margin = formula.Margin = new Padding(1, 2, 1, 0);
            address.AccessibleName = "Zelladresse";
            formula.AccessibleName = "Zellenwert oder Formel";
            formula.MaxLength = 32767;
            formulaBar.Controls.Add(address, 0, 0);
            formulaBar.Controls.Add(new Label { Text = "ƒx", Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Font = boldFont,
                ForeColor = Accent }, 1, 0);
            formulaBar.Controls.Add(formula, 2, 0);
            // Enter and other keys in the address and formula boxes go to AddressKey and
            // FormulaKey, which are separate from the grid's own key handling.
            address.KeyDown += AddressKey; formula.KeyDown += FormulaKey;
            // Only user typing marks the formula as dirty. Code that writes the box sets
            // syncingFormula first, so loading a cell's text is not taken as an edit.
            formula.TextChanged += (sender, e) => { if (!syncingFormula) formulaDirty = true; };
            // Validated fires after focus leaves the box and validation succeeds, so clicking
            // elsewhere commits a pending edit without pressing Enter.
            formula.Validated += (sender, e) => CommitFormula();
            shell.Controls.Add(formulaBar, 0, 4);

            // The grid sits inside sheetSurface, and the panel, not the grid, fills shell row 5.
            SetUpGrid(); sheetSurface.Controls.Add(grid);
            sheetSurface.Dock = DockStyle.Fill;
            shell.Controls.Add(sheetSurface, 0, 5);
            tabs.Name = "WorksheetTabs";
            tabs.Dock = DockStyle.Fill; tabs.AutoScroll = true;
            // With wrapping off, the tabs stay on one line and scroll sideways once there are more
            // than fit.
            tabs.WrapContents = false;
            tabs.Margin = System.Windows.Forms.Padding.Empty;
            tabs.Padding = new System.Windows.Forms.Padding(8, 4, 5, 0);
            shell.Controls.Add(tabs, 0, 6);
            status.Name = "WorkbookStatus";
            status.Dock = DockStyle.Fill;
            status.Padding = new System.Windows.Forms.Padding(12, 0, 10, 0);
            status.Margin = System.Windows.Forms.Padding.Empty;
            status.BackColor = Paper; status.ForeColor = Muted;
            status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            status.AutoEllipsis = true;
            // Status strings are written in German. In any other language each new text is
            // replaced by its translation. Setting Text raises this handler again, and the
            // inequality check keeps a text whose translation is unchanged from being set again.
            status.TextChanged += (sender, e) => {
                if (UiLanguage.Current == UiLanguage.German) return;
                string translated = UiLanguage.Text(status.Text);
                if (translated != status.Text) status.Text = translated;
            };
            shell.Controls.Add(status, 0, 7);
            // Gives the grid keyboard focus once the window first appears, so arrow keys work at
            // once.
            Shown += (sender, e) => grid.Select();
            // A false ConfirmClose cancels the close and returns early, so EndRecovery runs only
            // when the window really closes.
            FormClosing += (sender, e) => {
                if (!ConfirmClose()) { e.Cancel = true; return; }
                EndRecovery();
            };
            // SetBook comes first so the interface language is applied to a fully loaded form.
            SetBook(new Book(), null, false); ApplyInterfaceLanguage();
        }
        /// <summary>
        /// Builds the toolbar, choosing the system renderer in high-contrast mode and
        /// FoxToolbarRenderer otherwise. Items that other code must change later are stored in
        /// fields as they are created.
        /// </summary>
        private ToolStrip BuildToolbar()
        {   var bar = new ToolStrip { Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden,
                BackColor = FoxTheme.Surface, ForeColor = Ink, Font = cellFont,
                Padding = new Padding(12, 0, 12, 0), Margin = System.Windows.Forms.Padding.Empty,
                Renderer = FoxTheme.HighContrast
                    ? (ToolStripRenderer)new ToolStripSystemRenderer()
                    : new FoxToolbarRenderer() };
            var file = new ToolStripDropDownButton("Datei");
            AddMenuItem(file, "Neue Arbeitsmappe", "Ctrl+N", NewBook);
            AddMenuItem(file, "Öffnen…", "Ctrl+O", OpenDialog);
            AddMenuItem(file, "Arbeitsmappe wiederherstellen…", "",
                () => ShowRecovery(false));
            AddMenuItem(file, "Speichern", "Ctrl+S", () => Save(false));
            AddMenuItem(file, "Speichern unter…", "Ctrl+Shift+S", () => Save(true));
            file.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(file, "Aktives Blatt als CSV…", "", () => Export(".csv"));
            AddMenuItem(file, "Aktives Blatt als TSV…", "", () => Export(".tsv"));
            AddMenuItem(file, "Arbeitsmappe als XLSX…", "", () => Export(".xlsx"));
            AddMenuItem(file, "Arbeitsmappe als Excel 2003 XML…", "", () => Export(".xml"));
            file.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(file, License.DemoBuild ? "Vollversion kaufen…" : "Lizenz…",
                "", ShowLicenseDialog);
            bar.Items.Add(file);
            bar.Items.Add(new ToolStripSeparator());
            // Both buttons call RunHistory; true steps forward (redo), false steps back (undo).
            // They are kept in fields so other code can enable or disable them.
            undo = AddToolbarButton(bar, "↶  Rückgängig", "Ctrl+Z", () => RunHistory(false));
            redo = AddToolbarButton(bar, "↷  Wiederholen", "Ctrl+Y", () => RunHistory(true));
            bar.Items.Add(new ToolStripSeparator());
            var edit = new ToolStripDropDownButton("Bearbeiten");
            AddMenuItem(edit, "Ausschneiden", "Ctrl+X", () => Copy(true));
            AddMenuItem(edit, "Kopieren", "Ctrl+C", () => Copy(false));
            AddMenuItem(edit, "Einfügen", "Ctrl+V", Paste);
            AddMenuItem(edit, "Suchen…", "Ctrl+F", () => ShowFinder(false));
            AddMenuItem(edit, "Suchen und ersetzen…", "Ctrl+H", () => ShowFinder(true));
            AddMenuItem(edit, "Nur Werte einfügen", "Ctrl+Shift+V", PasteValues);
            AddMenuItem(edit, "Format übertragen", "", ToggleFormatPainter);
            edit.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(edit, "Nach unten ausfüllen", "Ctrl+D", () => FillSelection(false));
            AddMenuItem(edit, "Nach rechts ausfüllen", "Ctrl+R", () => FillSelection(true));
            edit.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(edit, "Zeile oberhalb einfügen", "", () => ShiftSelectedAxis(true, false));
            AddMenuItem(edit, "Spalte links einfügen", "", () => ShiftSelectedAxis(false, false));
            AddMenuItem(edit, "Aktive Zeile löschen…", "", () => ShiftSelectedAxis(true, true));
            AddMenuItem(edit, "Aktive Spalte löschen…", "", () => ShiftSelectedAxis(false, true));
            bar.Items.Add(edit);
            var data = new ToolStripDropDownButton("Daten");
            AddMenuItem(data, "Zeilen sortieren…", "", EditSort);
            AddMenuItem(data, "Duplikate entfernen…", "", RemoveDuplicates);
            data.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(data, "Ordnerimport…", "", ImportFolderDialog);
            AddMenuItem(data, "Formel prüfen…", "", () => { FinishEdit();
                MessageBox.Show(this, FormulaAudit(CurrentKey), "Formel prüfen"); });
            AddMenuItem(data, "Blattobjekte verwalten…", "", ManageSheetObjects);
            AddMenuItem(data, "Diagramm erstellen…", "", ShowChart);
            AddMenuItem(data, "Gruppierte Auswertung…", "", ShowSummary);
            bar.Items.Add(data);
            bar.Items.Add(new ToolStripSeparator());
            var formatButton = new ToolStripDropDownButton("Format");
            // Bold has its own handler; italic, underline and strike share ToggleTextStyle with
            // the separate bits 2, 4 and 8, so they can be combined on one cell.
            bold = AddMenuItem(formatButton, "Fett", "Ctrl+B", ToggleBold);
            italic = AddMenuItem(formatButton, "Kursiv", "Ctrl+I", () => ToggleTextStyle(2));
            underline = AddMenuItem(formatButton, "Unterstreichen", "Ctrl+U", () => ToggleTextStyle(4));
            strike = AddMenuItem(formatButton, "Durchstreichen", "Ctrl+5", () => ToggleTextStyle(8));
            wrapText = AddMenuItem(formatButton, "Textumbruch", "", ToggleWrapText);
            formatPainter = AddMenuItem(formatButton, "Format übertragen", "", ToggleFormatPainter);
            formatButton.DropDownItems.Add(new ToolStripSeparator());
            var alignment = new ToolStripMenuItem("Ausrichtung") { Name = "CellAlignmentMenu" };
            // Horizontal and Vertical use 1, 2 and 3 for the positions in the labels; 0 on both,
            // as set by Standardausrichtung, means default alignment.
            AddMenuItem(alignment, "Links", "", () => FormatCells(c => c.Horizontal = 1));
            AddMenuItem(alignment, "Zentriert", "", () => FormatCells(c => c.Horizontal = 2));
            AddMenuItem(alignment, "Rechts", "", () => FormatCells(c => c.Horizontal = 3));
            alignment.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(alignment, "Oben", "", () => FormatCells(c => c.Vertical = 1));
            AddMenuItem(alignment, "Vertikal mittig", "", () => FormatCells(c => c.Vertical = 2));
            AddMenuItem(alignment, "Unten", "", () => FormatCells(c => c.Vertical = 3));
            AddMenuItem(alignment, "Standardausrichtung", "", () => FormatCells(c => { c.Horizontal = 0; c.Vertical = 0; }));
            AddMenuItem(alignment, "Verbinden und zentrieren", "", MergeAndCenter)
                .Name = "MergeAndCenter";
            AddMenuItem(alignment, "Verbindung aufheben", "", UnmergeSelection)
                .Name = "UnmergeCells";
            formatButton.DropDownItems.Add(alignment);
            var borders = new ToolStripMenuItem("Rahmen") { Name = "CellBordersMenu" };
            // 15 is 1|2|4|8, all four sides. SetBorders' true flag gives the outline only. The
            // single-side items OR one bit in and keep existing sides; a cell with Borders 2
            // becomes 10 after Unterer Rahmen.
            AddMenuItem(borders, "Alle Rahmen", "", () => SetBorders(15, false));
            AddMenuItem(borders, "Außenrahmen", "", () => SetBorders(15, true));
            AddMenuItem(borders, "Unterer Rahmen", "", () => FormatCells(c => c.Borders |= 8));
            AddMenuItem(borders, "Oberer Rahmen", "", () => FormatCells(c => c.Borders |= 2));
            AddMenuItem(borders, "Linker Rahmen", "", () => FormatCells(c => c.Borders |= 1));
            AddMenuItem(borders, "Rechter Rahmen", "", () => FormatCells(c => c.Borders |= 4));
            AddMenuItem(borders, "Kein Rahmen", "", () => SetBorders(0, false));
            formatButton.DropDownItems.Add(borders);
            // This submenu is built among the Format items but appended to the Daten dropdown
            // after its earlier entries, and the filter submenu follows it there.
            var sort = new ToolStripMenuItem("Sortieren") { Name = "SortMenu" };
            AddMenuItem(sort, "Aufsteigend · A–Z", "", () => QuickSort(false));
            AddMenuItem(sort, "Absteigend · Z–A", "", () => QuickSort(true));
            AddMenuItem(sort, "Benutzerdefiniert…", "", EditSort);
            data.DropDownItems.Add(sort);
            var fill = new ToolStripMenuItem("Füllung");
            // Fill 0 means no fill; the color entries store their raw RGB integer through
            // AddColor.
            AddMenuItem(fill, "Keine Füllung", "", () => FormatCells(c => c.Fill = 0));
            AddColor(fill, "Mint", 0xddf4ec); AddColor(fill, "Himmelblau", 0xdbedff);
            AddColor(fill, "Bernstein", 0xfff0c8); AddColor(fill, "Rosé", 0xfce1e9);
            AddColor(fill, "Schiefer", 0xe8edf2);
            formatButton.DropDownItems.Add(fill);
            format = new ToolStripMenuItem("Standard");
            string[] labels = { "Standard", "Ganzzahl", "Dezimal · 2 Stellen",
                "Gruppiert · 2 Stellen", "Prozent · 2 Stellen", "Prozent · 0 Stellen",
                "Datum · JJJJ-MM-TT", "Datum · TT.MM.JJJJ" };
            // The labels array has eight entries, indexed in step with Files.Formats, so
            // Files.Formats must not be longer than eight. numberFormat is declared inside the
            // loop, so each lambda keeps its own format string and not the last one.
            for (int n = 0; n < Files.Formats.Length; n++)
            {   string numberFormat = Files.Formats[n];
                AddMenuItem(format, labels[n], "",
                    () => FormatCells(c => c.Format = numberFormat));
            }
            formatButton.DropDownItems.Add(format);
            bar.Items.Add(formatButton);
            var view = new ToolStripDropDownButton("Ansicht");
            // Any style other than None becomes None, and None becomes Single, so repeated clicks
            // switch between the two.
            AddMenuItem(view, "Gitternetz umschalten", "", () => grid.CellBorderStyle =
                grid.CellBorderStyle == DataGridViewCellBorderStyle.None
                    ? DataGridViewCellBorderStyle.Single
                    : DataGridViewCellBorderStyle.None);
            AddMenuItem(view, "Gehe zu Zelle", "Ctrl+G", FocusAddress);
            view.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(view, "Oberste Zeile fixieren / lösen", "", () => ToggleFreeze(true));
            AddMenuItem(view, "Erste Spalte fixieren / lösen", "", () => ToggleFreeze(false));
            AddMenuItem(view, "Alle Fixierungen lösen", "", ResetFreeze);
            AddMenuItem(view, "Tastenkürzel…", "F1", ShowShortcuts);
            bar.Items.Add(view);
            filterMenu = new ToolStripMenuItem("Filter");
            AddMenuItem(filterMenu, "Zeilen filtern…", "Ctrl+Shift+L", EditFilter);
            AddMenuItem(filterMenu, "Aktive Spalte: nur leere Zellen", "",
                () => QuickFilter(FilterKind.Blank));
            AddMenuItem(filterMenu, "Aktive Spalte: nur nicht leere Zellen", "",
                () => QuickFilter(FilterKind.NotBlank));
            filterMenu.DropDownItems.Add(new ToolStripSeparator());
            // The active cell key modulo Book.Columns gives the column number that
            // ClearFilterColumn expects.
            clearColumnFilter = AddMenuItem(filterMenu, "Filter der aktiven Spalte aufheben",
                "", () => ClearFilterColumn(CurrentKey % Book.Columns));
            clearFilter = AddMenuItem(filterMenu, "Alle Filter dieses Blatts aufheben",
                "", ClearFilter);
            clearWorkbookFilter = AddMenuItem(filterMenu,
                "Alle Filter der Arbeitsmappe aufheben", "", ClearWorkbookFilters);
            data.DropDownItems.Add(filterMenu);
            var pro = new ToolStripDropDownButton("Pro");
            proMenu = pro;
            AddMenuItem(pro, "Dashboard-Galerie…", "", ShowDashboardGallery).Name =
                "OpenDashboardGallery";
            AddMenuItem(pro, "Dashboard anzeigen", "", ShowDashboard)
                .Name = "OpenDashboard";
            bar.Items.Add(pro);
            // Called only after the pro dropdown is stored in proMenu and its items exist.
            RefreshEdition();
            AddToolbarButton(bar, "Hilfe", "F1", ShowHelp).Name = "OpenHelp";
            var commands = AddToolbarButton(bar, "Befehle", "Ctrl+Shift+K", ShowCommandWindow);
            // Right-aligned and never moved to the overflow menu, so the commands button stays
            // visible on a narrow window.
            commands.Name = "OpenCommands"; commands.Alignment = ToolStripItemAlignment.Right;
            commands.Overflow = ToolStripItemOverflow.Never;
            commands.Margin = new Padding(8, 7, 0, 7);
            commands.Padding = new Padding(13, 0, 13, 0); commands.AutoSize = true;
            // In high-contrast mode the button keeps the system text color instead of the accent.
            if (!FoxTheme.HighContrast) commands.ForeColor = FoxTheme.Accent;
            return bar;
        }
        /// <summary>
        /// Adds a button whose tooltip shows the shortcut when there is one: "Hilfe" with "F1"
        /// becomes "Hilfe (F1)", and an empty tip leaves just the label. The button is returned so
        /// callers can name it or keep it.
        /// </summary>
        private ToolStripButton AddToolbarButton(ToolStrip parent, string label, string tip, Action run)
        {   var item = new ToolStripButton(label) { ToolTipText =
                tip.Length == 0 ? label : label + " (" + tip + ")", Padding = new Padding(5, 0, 5, 0) };
            item.Click += (sender, e) => Guard(run);
            parent.Items.Add(item);
            return item;
        }
        /// <summary>
        /// ShortcutKeyDisplayString only shows the text beside the item and registers no key
        /// binding, so the keys listed here must be handled elsewhere. The click goes through
        /// Guard, and the item is returned so callers can name it or store it.
        /// </summary>
        private ToolStripMenuItem AddMenuItem(ToolStripDropDownItem parent, string label, string shortcut, Action run)
        {   var item = new ToolStripMenuItem(label) { ShortcutKeyDisplayString = shortcut };
            item.Click += (sender, e) => Guard(run);
            parent.DropDownItems.Add(item);
            return item;
        }
        /// <summary>
        /// Makes a fill entry whose background previews its color, while FormatCells stores the
        /// plain integer in each cell's Fill.
        /// </summary>
        private void AddColor(ToolStripDropDownItem parent, string label, int rgb)
        {   var item = AddMenuItem(parent, label, "", () => FormatCells(c => c.Fill = rgb));
            // The stored values have no alpha byte, and Color.FromArgb(int) reads one from the top
            // byte, so 0xdbedff would come out fully transparent. The outer FromArgb(255, …) makes
            // it opaque, giving 0xFFdbedff.
            item.BackColor = System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(rgb));
        }
        /// <summary>
        /// Applies the same conversion as AddColor: a 0xRRGGBB integer becomes an opaque Color.
        /// </summary>
        private static System.Drawing.Color Rgb(int rgb)
        {   return System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(rgb));
        }
     }
}
