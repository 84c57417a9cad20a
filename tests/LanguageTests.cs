/*
 * Tests UiLanguage, the interface language that is shared between tests. The tests cover switching
 * from the flag menu, saving and loading the choice, translating single texts, and relabelling
 * dialog controls. Saving a choice also makes it current, as the tests that call Save and then
 * Text or Apply rely on. Every test ends by loading a deleted or missing settings file, which puts
 * the language back to the German default for the tests that follow.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace wellavel.Tests
{
    // In the Window collection because UiLanguage.Current is shared with the window tests.
    [Collection("Window")]
    public sealed class LanguageTests
    {
        private readonly WindowFixture fixture;
        public LanguageTests(WindowFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void FlagMenuRelabelsMenusAndCommandWindowAtOnce()
        {
            fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                WindowFixture.Call(window, "ShowCommandWindow");
                var console = WindowFixture.Field<CommandConsole>(window, "commandWindow");
                var languages = WindowFixture.Field<ToolStripDropDownButton>(window, "languageMenu");
                var menu = window.Controls[0].Controls.OfType<ToolStrip>().Single();
                var file = (ToolStripDropDownItem)menu.Items[0];
                var undo = WindowFixture.Field<ToolStripButton>(window, "undo");
                // The console's Run button is found by its control name, because its label changes
                // with the language.
                var run = console.Controls.Find("RunCommand", true).Single();
                try
                {
                    languages.DropDownItems["Language_en"].PerformClick();
                    // One click relabels the main menu, its items, toolbar tooltips and the open
                    // command window together.
                    Assert.Equal(new[] { "File", "New workbook", "↶  Undo (Ctrl+Z)", "wellavel – Commands", "Run" },
                        new[] { file.Text, file.DropDownItems[0].Text, undo.ToolTipText, console.Text, run.Text });
                    // Spanish comes from the German originals, not from the English labels now shown.
                    languages.DropDownItems["Language_es"].PerformClick();
                    Assert.Equal(new[] { "Archivo", "Libro nuevo", "Ejecutar" }, new[] { file.Text, file.DropDownItems[0].Text, run.Text });
                    languages.DropDownItems["Language_de"].PerformClick();
                    Assert.Equal(new[] { "Datei", "Neue Arbeitsmappe", "Ausführen" }, new[] { file.Text, file.DropDownItems[0].Text, run.Text });
                }
                finally
                {
                    console.Close();
                    // Clicking a flag saves the choice to SettingsFile. Deleting that file and
                    // loading it again brings back the default, and ApplyInterfaceLanguage
                    // relabels the shared window for later tests.
                    File.Delete(UiLanguage.SettingsFile);
                    UiLanguage.Load(UiLanguage.SettingsFile);
                    WindowFixture.Call(window, "ApplyInterfaceLanguage");
                }
            });
        }

        [Fact]
        public void LoadRestoresSavedChoiceAndFallsBackToGerman()
        {
            string saved = Path.GetTempFileName(), unknown = Path.GetTempFileName();
            try
            {
                // The second file first gets a valid choice and is then overwritten with "fr", so
                // only the unknown code can cause the fallback.
                UiLanguage.Save(3, saved);
                UiLanguage.Save(1, unknown);
                UiLanguage.Load(saved);
                Assert.Equal(3, UiLanguage.Current);
                File.WriteAllText(unknown, "fr");
                UiLanguage.Load(unknown);
                Assert.Equal(UiLanguage.German, UiLanguage.Current);
                UiLanguage.Save(4, saved);
                // A missing file also falls back to German.
                UiLanguage.Load(saved + ".missing");
                Assert.Equal(UiLanguage.German, UiLanguage.Current);
                UiLanguage.Save(4, saved);
                // The file is opened with FileShare.None, so Load cannot read it while it is held
                // and falls back to German.
                using (new FileStream(saved, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) UiLanguage.Load(saved);
                Assert.Equal(UiLanguage.German, UiLanguage.Current);
            }
            finally { File.Delete(saved); File.Delete(unknown); UiLanguage.Load(saved); }
        }

        [Fact]
        public void TextTranslatesKnownTextsAndKeepsUnknownOnes()
        {
            string settings = Path.GetTempFileName();
            try
            {
                UiLanguage.Save(4, settings);
                Assert.Equal("Αρχείο", UiLanguage.Text("Datei"));
                // A text with no translation comes back unchanged.
                Assert.Equal("Kein bekannter Text", UiLanguage.Text("Kein bekannter Text"));
            }
            finally { File.Delete(settings); UiLanguage.Load(settings); }
        }

        [Fact]
        public void DialogComboItemsFollowEachSwitchAndKeepSelection()
        {
            string settings = Path.GetTempFileName();
            using (var dialog = new Form())
            {
                var order = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                order.Items.AddRange(new object[] { "Aufsteigend", "Absteigend", "A · Betrag" });
                dialog.Controls.Add(order);
                order.SelectedIndex = 1;
                try
                {
                    // The dialog is switched twice, so the second Apply has to translate from the
                    // original texts, not from those the first Apply put in place.
                    UiLanguage.Save(1, settings); UiLanguage.Apply(dialog);
                    UiLanguage.Save(2, settings); UiLanguage.Apply(dialog);
                    // Known items are translated, while "A · Betrag" has no entry and stays as it
                    // is.
                    Assert.Equal(new object[] { "Ascendente", "Descendente", "A · Betrag" }, order.Items.Cast<object>().ToArray());
                    // The selected index stays put even though the items were replaced.
                    Assert.Equal(1, order.SelectedIndex);
                }
                finally { File.Delete(settings); UiLanguage.Load(settings); }
            }
        }
    }
}
