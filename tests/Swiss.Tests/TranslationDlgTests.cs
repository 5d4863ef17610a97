/*
 * Exercises the translation dialog end to end: each test executes it modally and scripts it from a
 * WinForms timer that fires inside the dialog's own message loop. xUnit builds a fresh instance
 * per test, so the constructor and Dispose reset the shared state, namely the resource files in
 * TranslationDlg.ResourcePath and the default web proxy, and register the English texts. Because
 * that state is shared, parallel test runs are turned off for the assembly. Run hands the shown
 * dialog to a test delegate and rethrows its failure after the dialog closes. Edit and Raise
 * imitate user input through protected Control handlers.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Swiss.Tests
{
    /// <summary>
    /// Runs the dialog as a program does, under Xvfb, and drives it from a WinForms timer.
    /// </summary>
    public class TranslationDlgTests : IDisposable
    {
        /// <summary>
        /// Two described public string fields form the rows the dialog lists; Saved carries the {0}
        /// and {1} placeholders that the red-row test depends on.
        /// </summary>
        public class Texts : TranslationDlg.Translations
        {
            [Description("Main")]
            public string Title = "Settings";
            [Description("Messages")]
            public string Saved = "Saved {0} of {1} files";
        }

        public TranslationDlgTests()
        {
            Directory.CreateDirectory(TranslationDlg.ResourcePath);
            // Dispose runs first, so files left behind by an earlier test cannot feed the
            // translations this test reads or saves.
            Dispose();
            // Registers the English texts, which the dialog shows in its original column no matter
            // which object is later passed to Execute.
            TranslationDlg.InitialTranslation(new Texts());
        }

        public void Dispose()
        {
            // Only ProposalsComeFromTheWebPage sets a proxy, so clearing it here keeps later tests
            // from reaching its stopped stub.
            WebRequest.DefaultWebProxy = null;
            foreach (string file in Directory.GetFiles(TranslationDlg.ResourcePath, "*.resource"))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Executes the dialog and, once it is shown, hands it to Drive; closes it with Cancel
        /// when Drive fails.
        /// </summary>
        private static bool Run(TranslationDlg.Translations Translations, string Language, Action<TranslationDlg> Drive)
        {
            ExceptionDispatchInfo Failure = null;
            System.Windows.Forms.Timer Timer = new System.Windows.Forms.Timer();
            Timer.Interval = 100;
            // The tick runs on the UI thread inside Execute's modal loop, so Drive may touch the
            // dialog directly; it returns early on each tick until the dialog exists and its
            // editor TextBox has been added.
            Timer.Tick += delegate
            {
                TranslationDlg Dlg = Application.OpenForms.OfType<TranslationDlg>().FirstOrDefault();
                if (Dlg == null || !Dlg.Controls.OfType<TextBox>().Any()) return;
                // Stopping before Drive keeps a later tick from driving the same dialog twice
                // while Drive pumps messages through Edit.
                Timer.Stop();
                try
                {
                    Drive(Dlg);
                }
                catch (Exception e)
                {
                    Failure = ExceptionDispatchInfo.Capture(e);
                    // Cancel is clicked so that Execute returns; otherwise the modal loop would
                    // wait forever and the captured failure would never be rethrown.
                    Find<Button>(Dlg, "CancelBtn").PerformClick();
                }
            };
            Timer.Start();
            bool Result = TranslationDlg.Execute(Translations, Language);
            Timer.Dispose();
            // Throw keeps the original stack trace of the failure inside Drive.
            if (Failure != null) Failure.Throw();
            return Result;
        }

        private static T Find<T>(Form Dlg, string Name) where T : Control
        {
            // Searches nested controls too; when no control has that name, indexing the empty
            // array throws, which fails the test.
            return (T)Dlg.Controls.Find(Name, true)[0];
        }

        /// <summary>
        /// Opens the editor box on a row's translation as the user does, by a double-click on the
        /// translated column or by F2 on the focused row; types the text, then presses Enter or
        /// Escape the way the message loop hands them on, or leaves the box for the list.
        /// </summary>
        private static void Edit(TranslationDlg Dlg, int Row, bool DoubleClick, string Text, Keys Key)
        {
            ListView View = Find<ListView>(Dlg, "TranslationView");
            ListViewItem Item = View.Items[Row];
            if (DoubleClick)
            {
                // Skips the original and translated-from columns to land inside the third column;
                // for example, widths 120 and 200 give X = 330.
                int X = View.Columns[0].Width + View.Columns[1].Width + 10;
                Raise(View, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, X, Item.Bounds.Y + 2, 0));
            }
            else
            {
                View.FocusedItem = Item;
                Raise(View, "OnKeyUp", new KeyEventArgs(Keys.F2));
            }
            // Single also proves the dialog owns exactly one editor box, shared by all rows.
            TextBox Box = Dlg.Controls.OfType<TextBox>().Single();
            Assert.True(Box.Visible);
            Box.Text = Text;
            if (Key == Keys.None)
            {
                // Moving focus to the list makes the box lose focus, which is how the dialog
                // commits a text without Enter.
                View.Focus();
            }
            else
            {
                // 0x100 is WM_KEYDOWN; preprocessing it lets the box or dialog claim Enter and
                // Escape as a real key press would, before they could trigger the form's accept or
                // cancel buttons.
                Message KeyDown = Message.Create(Box.Handle, 0x100, (IntPtr)(int)Key, IntPtr.Zero);
                if (Box.PreProcessControlMessage(ref KeyDown) != PreProcessControlState.MessageProcessed)
                {
                    // A key the preprocessing leaves unclaimed reaches the box as a character, as
                    // the message loop would deliver it.
                    Raise(Box, "OnKeyPress", new KeyPressEventArgs((char)Key));
                }
            }
            Application.DoEvents();
        }

        private static void Raise(Control Control, string Method, EventArgs Args)
        {
            // These On handlers are protected, so reflection is the only way to raise them without
            // real input.
            typeof(Control).GetMethod(Method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Control, new object[] { Args });
        }

        private static string Translated(TranslationDlg Dlg, int Row)
        {
            // Sub-item 2 holds the translation; sub-item 1 holds the English original.
            return Find<ListView>(Dlg, "TranslationView").Items[Row].SubItems[2].Text;
        }

        [Fact]
        public void OkSavesTheEditedTranslation()
        {
            Texts Changed = new Texts();
            Changed.Title = "Not from the file";
            string Original = null;
            bool Open = false;
            bool Accented = false;
            bool Result = Run(Changed, "de-DE", delegate (TranslationDlg Dlg)
            {
                Original = Find<ListView>(Dlg, "TranslationView").Items[0].SubItems[1].Text;
                // An ordinary non-Enter, non-Escape character must leave the editor open; Accented
                // records that.
                Edit(Dlg, 0, true, "Einstellungen", (Keys)'\u010D');
                Accented = Dlg.Controls.OfType<TextBox>().Single().Visible;
                Edit(Dlg, 0, true, "Einstellungen", Keys.Enter);
                Edit(Dlg, 1, false, "Verworfen", Keys.Escape);
                // Still visible here means that neither Enter nor Escape in the box closed the
                // dialog.
                Open = Dlg.Visible;
                Find<Button>(Dlg, "OKBtn").PerformClick();
            });

            Assert.True(Result);
            Assert.True(Open);
            Assert.True(Accented);
            Assert.Equal("Settings", Original);
            Texts Saved = new Texts();
            Assert.True(TranslationDlg.Translate("de-DE", Saved));
            Assert.Equal("Einstellungen", Saved.Title);
            // Escape discarded the second row's text, so the saved file holds an empty translation
            // for it.
            Assert.Equal("", Saved.Saved);
            // Reopening with the loaded object and pressing OK checks that a saved file can be
            // shown and saved again.
            Assert.True(Run(Saved, "de-DE", Dlg => Find<Button>(Dlg, "OKBtn").PerformClick()));
        }

        [Fact]
        public void CancelSavesNothing()
        {
            string Label = null;
            bool Result = Run(new Texts(), "de-DE", delegate (TranslationDlg Dlg)
            {
                Label = Find<Label>(Dlg, "label1").Text;
                Edit(Dlg, 0, true, "Einstellungen", Keys.Enter);
                Find<Button>(Dlg, "CancelBtn").PerformClick();
            });

            Assert.False(Result);
            // No proxy stub is set here, so the label reports that the online service is
            // unavailable.
            Assert.Equal("de-DE | Google Translate unavailable", Label);
            // Cancel must neither return true nor write a file for the edited language.
            Assert.Empty(Directory.GetFiles(TranslationDlg.ResourcePath, "*.de-DE.resource"));
        }

        [Fact]
        public void RowLackingAPlaceholderTurnsRed()
        {
            Color Dropped = Color.Empty;
            Color Kept = Color.Empty;
            string Left = null;
            Run(new Texts(), "de-DE", delegate (TranslationDlg Dlg)
            {
                ListViewItem Item = Find<ListView>(Dlg, "TranslationView").Items[1];
                // The text keeps {0} but drops {1}; leaving the box still stores the text, and the
                // row is marked red.
                Edit(Dlg, 1, false, "{0} gespeichert", Keys.None);
                Dropped = Item.BackColor;
                Left = Item.SubItems[2].Text;
                // With both placeholders back the row returns to the normal window color.
                Edit(Dlg, 1, true, "{0} von {1} gespeichert", Keys.Enter);
                Kept = Item.BackColor;
                Find<Button>(Dlg, "CancelBtn").PerformClick();
            });

            Assert.Equal("{0} gespeichert", Left);
            Assert.Equal(Color.Red, Dropped);
            Assert.Equal(SystemColors.Window, Kept);
        }

        [Fact]
        public void LanguageSelectorReloadsAndSetLanguageUsesIt()
        {
            Assert.True(Run(new Texts(), "fr-FR", delegate (TranslationDlg Dlg)
            {
                Edit(Dlg, 0, true, "Paramètres", Keys.Enter);
                Find<Button>(Dlg, "OKBtn").PerformClick();
            }));

            string Reloaded = null;
            Run(new Texts(), "de-DE", delegate (TranslationDlg Dlg)
            {
                ComboBox Selector = Find<ComboBox>(Dlg, "languageSelector");
                // The selector lists cultures by English name, so the item is matched through
                // CultureInfo rather than by its code.
                Selector.SelectedItem = Selector.Items.Cast<object>().First(Item => Item.ToString() == new System.Globalization.CultureInfo("fr-FR").EnglishName);
                Reloaded = Translated(Dlg, 0);
                Find<Button>(Dlg, "UseBtn").PerformClick();
                Find<Button>(Dlg, "CancelBtn").PerformClick();
            });

            Assert.Equal("Paramètres", Reloaded);
            // UseBtn sets the language at once; the later Cancel does not reset it.
            Assert.Equal("fr-FR", TranslationDlg.UseLanguage);
        }

        [Fact]
        public void ProposalsComeFromTheWebPage()
        {
            // Port 0 lets the system choose a free port, which is read back for the proxy address.
            TcpListener Stub = TranslateStub.Start(0);
            new Thread(() => TranslateStub.Run(Stub)) { IsBackground = true }.Start();
            // Routing all web requests through the stub makes the proposals come from a local page
            // instead of the network.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)Stub.LocalEndpoint).Port);
            string Label = null, Proposed = null, Untouched = null, All = null, Kept = null;
            Run(new Texts(), "de-DE", delegate (TranslationDlg Dlg)
            {
                Label = Find<Label>(Dlg, "label1").Text;
                ListView View = Find<ListView>(Dlg, "TranslationView");
                ToolStripItemCollection Menu = View.ContextMenuStrip.Items;
                View.Items[1].Selected = true;
                Menu["proposeTranslationToolStripMenuItem"].PerformClick();
                Proposed = Translated(Dlg, 1);
                Untouched = Translated(Dlg, 0);
                Edit(Dlg, 1, true, "Eigene {0}", Keys.Enter);
                // Propose-all fills the empty first row but leaves the second row's hand-typed
                // text as it is.
                Menu["proposeAllToolStripMenuItem"].PerformClick();
                All = Translated(Dlg, 0);
                Kept = Translated(Dlg, 1);
                Find<Button>(Dlg, "CancelBtn").PerformClick();
            });
            Stub.Stop();

            Assert.Equal("de-DE | Google Translate available for: de", Label);
            Assert.Equal("[de] Saved {0} of {1} files", Proposed);
            Assert.Equal("", Untouched);
            Assert.Equal("[de] Settings", All);
            Assert.Equal("Eigene {0}", Kept);
        }

        [Fact]
        public void InitialTranslationTranslateAndSetText()
        {
            Texts Later = new Texts();
            Later.Title = "Changed";
            // A second registration must not replace the English texts; Translate below still
            // returns Settings.
            TranslationDlg.InitialTranslation(Later);
            Texts English = new Texts();
            English.Title = "";
            Assert.True(TranslationDlg.Translate("en-US", English));
            Assert.Equal("Settings", English.Title);
            // An unknown culture with no resource file makes Translate return false.
            Assert.False(TranslationDlg.Translate("xx-XX", English));

            using (Form Form = new Form())
            {
                Label Label = new Label();
                Form.Controls.Add(Label);
                Label.AutoSize = true;
                Label.Text = "a";
                int Width = Label.Width;
                // SetText returns how far the auto-sized label changed, so callers can move
                // neighboring controls by Delta.
                Rectangle Delta = English.SetText(Label, "a much longer text");
                Assert.Equal("a much longer text", Label.Text);
                Assert.Equal(Label.Width - Width, Delta.Width);
                Assert.True(Delta.Width > 0);
            }
        }
    }
}
