using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace wellavel
{
    /// <summary>
    /// The interface language. German is the source language of every label; the other four are
    /// looked up in Catalog. Indexes follow LanguageFlags and LocalizedCommands: de, en, es, hi, el.
    /// </summary>
    internal static class UiLanguage
    {
        internal const int German = 0;
        internal static readonly string[] Codes = { "de", "en", "es", "hi", "el" };
        internal static readonly string[] Names = { "Deutsch", "English", "Español", "हिन्दी", "Ελληνικά" };
        internal static int Current { get; private set; }
        internal static string SettingsFile { get { return AppPaths.File("language.txt"); } }

        // Entry: German|English|Spanish|Hindi|Greek
        private const string Catalog =
@"
Datei|File|Archivo|फ़ाइल|Αρχείο
Befehle|Commands|Comandos|कमांड|Εντολές
wellavel – Befehle|wellavel – Commands|wellavel – Comandos|wellavel – कमांड|wellavel – Εντολές
Ein Beispiel zum Start|An example to get started|Un ejemplo para empezar|शुरू करने के लिए एक उदाहरण|Ένα παράδειγμα για να ξεκινήσετε
=SUM(B2:B20) zeigt das Ergebnis hier an.|=SUM(B2:B20) shows the result here.|=SUM(B2:B20) muestra el resultado aquí.|=SUM(B2:B20) का परिणाम यहाँ दिखता है।|=SUM(B2:B20) εμφανίζει εδώ το αποτέλεσμα.
D2 = SUM(B2:B20) trägt die Formel ins Blatt ein.|D2 = SUM(B2:B20) writes the formula into the sheet.|D2 = SUM(B2:B20) escribe la fórmula en la hoja.|D2 = SUM(B2:B20) सूत्र को शीट में लिखता है।|D2 = SUM(B2:B20) γράφει τον τύπο στο φύλλο.
Befehle und Funktionen suchen|Search commands and functions|Buscar comandos y funciones|कमांड और फ़ंक्शन खोजें|Αναζήτηση εντολών και συναρτήσεων
";

        private static readonly Dictionary<string, string[]> Translations = ReadCatalog();
        /// <summary>
        /// For each relabelled object: the German text and the text last shown, so that a text the
        /// program set anew since the last Apply is taken as the new German original.
        /// </summary>
        private static readonly ConditionalWeakTable<object, string[]> Originals = new ConditionalWeakTable<object, string[]>();

        private static Dictionary<string, string[]> ReadCatalog()
        {
            var table = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string line in Catalog.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('|');
                if (parts.Length == Codes.Length) table[parts[0]] = parts;
            }
            return table;
        }

        internal static string Text(string german)
        {
            string[] entry;
            if (german == null || Current == German || !Translations.TryGetValue(german, out entry)) return german;
            return entry[Current];
        }

        /// <summary>
        /// A missing, unreadable or unknown setting selects German.
        /// </summary>
        internal static void Load(string path)
        {
            int index = German;
            try { if (File.Exists(path)) index = Math.Max(German, Array.IndexOf(Codes, File.ReadAllText(path).Trim())); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            Current = index;
        }

        internal static void Save(int index, string path)
        {
            if (index < 0 || index >= Codes.Length) throw new ArgumentOutOfRangeException("index");
            File.WriteAllText(path, Codes[index]);
            Current = index;
        }

        internal static DialogResult Show(Form dialog, IWin32Window owner)
        {
            Apply(dialog);
            return dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Relabels a control tree from its German originals, tool strips and their drop-down items
        /// included, so it can be applied again after every switch.
        /// </summary>
        internal static void Apply(Control control)
        {
            // Typed content is never relabelled.
            if (!(control is TextBoxBase) && !(control is ComboBox) && !(control is NumericUpDown))
                Relabel(control, control.Text, text => control.Text = text);
            var strip = control as ToolStrip;
            if (strip != null) foreach (ToolStripItem item in strip.Items) Apply(item);
            var grid = control as DataGridView;
            if (grid != null) foreach (DataGridViewColumn column in grid.Columns) Relabel(column, column.HeaderText, text => column.HeaderText = text);
            if (control.ContextMenuStrip != null) Apply(control.ContextMenuStrip);
            foreach (Control child in control.Controls) Apply(child);
        }

        private static void Apply(ToolStripItem item)
        {
            if (item is ToolStripTextBox || item is ToolStripComboBox) return;
            Relabel(item, item.Text, text => item.Text = text);
            var menu = item as ToolStripDropDownItem;
            if (menu != null) foreach (ToolStripItem child in menu.DropDownItems) Apply(child);
        }

        private static void Relabel(object owner, string shown, Action<string> set)
        {
            if (string.IsNullOrEmpty(shown)) return;
            string[] record;
            string german = Originals.TryGetValue(owner, out record) && record[1] == shown ? record[0] : shown;
            string translated = Text(german);
            if (translated != shown) set(translated);
            Originals.Remove(owner);
            Originals.Add(owner, new[] { german, translated });
        }
    }
}
