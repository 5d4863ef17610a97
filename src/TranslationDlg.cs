/*
 * Edits UI string translations and stores each language as a binary resource file under the user's
 * application-data folder. A Translations object holds the translatable strings as public fields
 * and properties. LoadTranslation reflects over the members that carry a DescriptionAttribute and
 * fills a three-column list with the key, the English source from the en-US file and the target
 * text from the chosen language's file. SaveTranslation writes the target column back when the
 * dialog closes with OK. One floating TextBox edits cells in the target column, and suggestions
 * are scraped from the Google Translate web page, whose language list is fetched during
 * construction.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Drawing;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Web;
using System.Reflection;
using System.Xml.XPath;


namespace Swiss
{
    public class TranslationDlg : Form, IDisposable
    {
        private ListView listView1;
        private Button CancelBtn;
        private Button OKBtn;
        private ComboBox languageSelector;
        private ListView TranslationView;
        private ColumnHeader idHeader;
        private ColumnHeader fromHeader;
        private ColumnHeader toHeader;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem proposeTranslationToolStripMenuItem;
        private ToolStripMenuItem proposeAllToolStripMenuItem;
        private Button UseBtn;
        private Label label1;
        private IContainer components = null;

        /// <summary>
        /// Maps a language code scraped from the translation page to its display name. It stays
        /// empty when the page could not be fetched, which makes CanTranslate false.
        /// </summary>
        private Dictionary<string, string> GoogleTranslations = new Dictionary<string, string>();
        /// <summary>
        /// Static, so the language picked with the Set language button is shared by all instances
        /// and outlives the dialog.
        /// </summary>
        private static string useLanguage;
        /// <summary>
        /// IETF tag of the language currently loaded; LoadTranslation, SetLanguage and
        /// SaveTranslation each overwrite it.
        /// </summary>
        private string language;
        private Translations translation;

        /// <summary>
        /// Blocks while the translation page downloads, because SetGoogleLanguages runs
        /// synchronously here. The editor TextBox starts hidden and gets its parent and handlers
        /// only in the Shown event.
        /// </summary>
        public TranslationDlg()
        {
            this.InitializeComponent();
            textBox = new TextBox();
            textBox.Hide();

            SetGoogleLanguages();
            AddLocales();
            
        }

        /// <summary>
        /// Translation must be assigned before SetLanguage. Selecting the matching combo item
        /// raises SelectedIndexChanged, whose handler calls LoadTranslation, and that reflects over
        /// Translation.
        /// </summary>
        public TranslationDlg(Translations Translation, string TranslateTo)
            : this()
        {
            this.Translation = Translation;
            this.SetLanguage(TranslateTo);
            // Loads the list for TranslateTo even when no combo item matched, in which case the
            // selection event did not fire.
            this.LoadTranslation(TranslateTo);
            UseLanguage = Language;
            Translation.CurrentCultureInfo = CultureInfo.GetCultureInfoByIetfLanguageTag(TranslateTo);
            // RegionInfo is built only for specific cultures, because a neutral culture has no
            // region and the RegionInfo constructor rejects it.
            if (!Translation.CurrentCultureInfo.IsNeutralCulture)
            {
                Translation.CurrentRegionInfo = new RegionInfo(Translation.CurrentCultureInfo.LCID);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Disposing through an IDisposable reference calls Form.Dispose(), which ends in the
        /// Dispose(bool) override above.
        /// </summary>
        void IDisposable.Dispose()
        {
            base.Dispose();
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new Container();
            this.listView1 = new ListView();
            this.CancelBtn = new Button();
            this.OKBtn = new Button();
            this.languageSelector = new ComboBox();
            this.TranslationView = new ListView();
            this.idHeader = new ColumnHeader();
            this.fromHeader = new ColumnHeader();
            this.toHeader = new ColumnHeader();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.proposeTranslationToolStripMenuItem = new ToolStripMenuItem();
            this.proposeAllToolStripMenuItem = new ToolStripMenuItem();
            this.UseBtn = new Button();
            this.label1 = new Label();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // listView1
            // 
            this.listView1.Location = new Point(0, 0);
            this.listView1.Name = "listView1";
            this.listView1.Size = new Size(121, 97);
            this.listView1.TabIndex = 0;
            this.listView1.UseCompatibleStateImageBehavior = false;
            // 
            // CancelBtn
            // 
            this.CancelBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.CancelBtn.DialogResult = DialogResult.Cancel;
            this.CancelBtn.Location = new Point(346, 231);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new Size(75, 23);
            this.CancelBtn.TabIndex = 1;
            this.CancelBtn.Text = "Cancel";
            this.CancelBtn.UseVisualStyleBackColor = true;
            // 
            // OKBtn
            // 
            this.OKBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.OKBtn.DialogResult = DialogResult.OK;
            this.OKBtn.Location = new Point(427, 231);
            this.OKBtn.Name = "OKBtn";
            this.OKBtn.Size = new Size(75, 23);
            this.OKBtn.TabIndex = 2;
            this.OKBtn.Text = "OK";
            this.OKBtn.UseVisualStyleBackColor = true;
            // 
            // languageSelector
            // 
            this.languageSelector.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.languageSelector.DropDownStyle = ComboBoxStyle.DropDownList;
            this.languageSelector.FormattingEnabled = true;
            this.languageSelector.Location = new Point(13, 13);
            this.languageSelector.Name = "languageSelector";
            this.languageSelector.Size = new Size(381, 21);
            this.languageSelector.TabIndex = 3;
            this.languageSelector.SelectedIndexChanged += new EventHandler(this.languageSelector_SelectedIndexChanged);
            // 
            // TranslationView
            // 
            this.TranslationView.Activation = ItemActivation.OneClick;
            this.TranslationView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.TranslationView.Columns.AddRange(new ColumnHeader[] { this.idHeader, this.fromHeader, this.toHeader });
            this.TranslationView.ContextMenuStrip = this.contextMenuStrip1;
            this.TranslationView.FullRowSelect = true;
            this.TranslationView.GridLines = true;
            this.TranslationView.Location = new Point(13, 41);
            this.TranslationView.MultiSelect = false;
            this.TranslationView.Name = "TranslationView";
            this.TranslationView.Size = new Size(489, 184);
            this.TranslationView.TabIndex = 4;
            this.TranslationView.UseCompatibleStateImageBehavior = false;
            this.TranslationView.View = View.Details;
            this.TranslationView.MouseDoubleClick += new MouseEventHandler(this.TranslationView_MouseDoubleClick);
            this.TranslationView.KeyUp += new KeyEventHandler(this.TranslationView_KeyUp);
            // 
            // idHeader
            // 
            this.idHeader.Text = "String Id";
            // 
            // fromHeader
            // 
            this.fromHeader.Text = "Original Text";
            this.fromHeader.Width = 190;
            // 
            // toHeader
            // 
            this.toHeader.Text = "Translated Text";
            this.toHeader.Width = 143;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] { this.proposeTranslationToolStripMenuItem, this.proposeAllToolStripMenuItem });
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(181, 48);
            this.contextMenuStrip1.Opening += new CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // proposeTranslationToolStripMenuItem
            // 
            this.proposeTranslationToolStripMenuItem.Name = "proposeTranslationToolStripMenuItem";
            this.proposeTranslationToolStripMenuItem.Size = new Size(180, 22);
            this.proposeTranslationToolStripMenuItem.Text = "Propose Translation";
            this.proposeTranslationToolStripMenuItem.Click += new EventHandler(this.proposeTranslationToolStripMenuItem_Click);
            // 
            // proposeAllToolStripMenuItem
            // 
            this.proposeAllToolStripMenuItem.Name = "proposeAllToolStripMenuItem";
            this.proposeAllToolStripMenuItem.Size = new Size(180, 22);
            this.proposeAllToolStripMenuItem.Text = "Propose All";
            this.proposeAllToolStripMenuItem.Click += new EventHandler(this.proposeAllToolStripMenuItem_Click);
            // 
            // UseBtn
            // 
            this.UseBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.UseBtn.Location = new Point(400, 11);
            this.UseBtn.Name = "UseBtn";
            this.UseBtn.Size = new Size(102, 23);
            this.UseBtn.TabIndex = 6;
            this.UseBtn.Text = "Set language";
            this.UseBtn.UseVisualStyleBackColor = true;
            this.UseBtn.Click += new EventHandler(this.UseBtn_Click);
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(13, 240);
            this.label1.Name = "label1";
            this.label1.Size = new Size(35, 13);
            this.label1.TabIndex = 7;
            this.label1.Text = "label1";
            // 
            // TranslationDlg
            // 
            this.AcceptButton = this.OKBtn;
            this.CancelButton = this.CancelBtn;
            this.ClientSize = new Size(510, 266);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.TranslationView);
            this.Controls.Add(this.UseBtn);
            this.Controls.Add(this.languageSelector);
            this.Controls.Add(this.OKBtn);
            this.Controls.Add(this.CancelBtn);
            this.Name = "TranslationDlg";
            this.SizeGripStyle = SizeGripStyle.Show;
            this.Text = "Translation";
            this.Shown += new EventHandler(this.TranslationDlg_Shown);
            this.PreviewKeyDown += new PreviewKeyDownEventHandler(this.TranslationDlg_PreviewKeyDown);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        
        #region Form_Events

        private void TranslationDlg_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
        }

        private void TranslationDlg_Shown(object sender, EventArgs e)
        {
            // The editor is parented to the form in front of the list view, as Mono draws a list
            // view's own parts over its children. Column lefts are summed from 0 in list-view
            // client coordinates and then mapped to the form.
            textBox.Parent = this;
            textBox.BringToFront();

            // LostFocus is routed to textBox_Leave, so clicking elsewhere commits the edit just as
            // Enter does.
            textBox.PreviewKeyDown += new PreviewKeyDownEventHandler(textBox_PreviewKeyDown);
            textBox.KeyPress += new KeyPressEventHandler(textBox_KeyPress);
            textBox.LostFocus += new EventHandler(textBox_Leave);
        }

        /// <summary>
        /// F2 opens the editor over the last column of the focused row. With the three columns set
        /// up here, that is the translated text.
        /// </summary>
        private void TranslationView_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2)
            {
                ListViewItem lvi = ((ListView)sender).FocusedItem;
                if (lvi == null) return;
                int Left = 0;
                int Right = ((ListView)sender).Columns[0].Width;
                // After the loop, Left and Right bound the last column. With widths 60, 190 and
                // 143, Left ends at 250 and Right at 393.
                for (int i = 1; i < ((ListView)sender).Columns.Count; i++)
                {
                    Left = Right;
                    Right = Right + ((ListView)sender).Columns[i].Width;
                }

                textBox.Size = new Size(Right - Left, lvi.Bounds.Bottom - lvi.Bounds.Top);
                // Item bounds are in list-view client coordinates, so the point goes through
                // screen coordinates into form coordinates, because the editor's parent is the
                // form.
                textBox.Location = PointToClient(((ListView)sender).PointToScreen(new Point(Left, lvi.Bounds.Y)));
                // The sub-item itself is kept in Tag so a commit writes straight into that cell; a
                // null Tag means nothing is pending.
                textBox.Tag = lvi.SubItems[2];
                textBox.Text = lvi.SubItems[2].Text;
                textBox.Show();
                textBox.SelectAll();
                textBox.Focus();
            }
        }

        /// <summary>
        /// Finds the double-clicked column from cumulative column widths and opens the editor only
        /// for column 2, the translated text.
        /// </summary>
        private void TranslationView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            int X = e.X;
            int Y = e.Y;
            ListViewItem lvi = ((ListView)sender).GetItemAt(X, Y);
            if (lvi == null) return;

            int colLeft;
            int Left = 0;
            int colRight = ((ListView)sender).Columns[0].Width;
            int Columnpos = -1;

            // Each pass tests column i-1 against Left and colRight, then advances both edges. With
            // widths 60, 190 and 143 and X = 300, neither of the first two columns matches, and
            // the loop leaves Left = 250 and colRight = 393.
            for (int i = 1; i < ((ListView)sender).Columns.Count; i++)
            {
                // The comparisons are strict, so a click exactly on a column border matches no
                // column and the method returns.
                if (X > Left && X < colRight)
                {
                    Columnpos = i - 1;
                    break;
                }
                Left = colRight;
                colRight = colRight + ((ListView)sender).Columns[i].Width;
            }

            // The loop never tests the last column, so it is checked here; in the example, 250 <
            // 300 < 393 gives column 2.
            if (Columnpos == -1 && X > Left && X < colRight)
            {
                Columnpos = ((ListView)sender).Columns.Count - 1;
            }
            if (Columnpos == -1) return;
            // Whether the column was found in the loop or after it, Left and colRight are that
            // column's edges.
            colLeft = Left;

            if (Columnpos == 2)
            {
                textBox.Size = new Size(colRight - colLeft, lvi.Bounds.Bottom - lvi.Bounds.Top);
                textBox.Location = PointToClient(((ListView)sender).PointToScreen(new Point(colLeft, lvi.Bounds.Y)));
                textBox.Tag = lvi.SubItems[Columnpos];
                textBox.Text = lvi.SubItems[Columnpos].Text;
                textBox.Show();
                textBox.SelectAll();
                textBox.Focus();
            }
        }

        #endregion

        #region Inner Controls Events
        private void UseBtn_Click(object sender, EventArgs e)
        {
            // Records the selected tag in the shared static UseLanguage. The button stays disabled
            // until another language is selected.
            UseLanguage = ((LanguageComboBoxItem)languageSelector.SelectedItem).Value;
            UseBtn.Enabled = false;
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // With no selected row, the menu items keep whatever enabled state they had at the
            // previous opening.
            if (TranslationView.SelectedItems.Count == 0) return;

            // Both entries depend only on whether the loaded tag, or its code before the hyphen,
            // is in the scraped language list.
            proposeAllToolStripMenuItem.Enabled = CanTranslate;
            proposeTranslationToolStripMenuItem.Enabled = CanTranslate;
        }

        private void languageSelector_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Reloading also changes Language, so a later OK saves to the file of the newly
            // selected language.
            this.LoadTranslation(((LanguageComboBoxItem)languageSelector.SelectedItem).Value);
            this.UseBtn.Enabled = true;
        }

        /// <summary>
        /// Requests suggestions only for rows whose translated cell is empty, so rows that already
        /// have text are left alone. Each request is a separate blocking web call.
        /// </summary>
        private void proposeAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (WaitCursor wc = new WaitCursor())
            {
                foreach (ListViewItem lvi in TranslationView.Items)
                {
                    // Rows made by AddTranslationItem have three sub-items: key, source and
                    // translation.
                    if (lvi.SubItems.Count == 3)
                    {
                        if (string.IsNullOrEmpty(lvi.SubItems[2].Text))
                        {
                            TranslateItem(lvi);
                        }
                    }
                }
            }
        }

        private void proposeTranslationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (TranslationView.SelectedItems.Count == 0) return;
            TranslateItem(TranslationView.SelectedItems[0]);
        }

        #endregion

        #region textBox_Events
        /// <summary>
        /// Single shared editor for the translation column. Tag holds the ListViewSubItem being
        /// edited, or null when no edit is pending.
        /// </summary>
        private TextBox textBox;

        /// <summary>
        /// Enter and Escape go to the editor, not to the dialog's OK and Cancel buttons.
        /// </summary>
        private void textBox_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            e.IsInputKey = e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape;
        }

        private void textBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter commits the edit; Escape discards it.
            switch ((Keys)e.KeyChar)
            {
                // Enter's character code 13 equals Keys.Enter and Escape's 27 equals Keys.Escape,
                // which lets the char be compared as Keys.
                case Keys.Enter: 
                    if (textBox.Tag != null)
                    {
                        ((ListViewItem.ListViewSubItem)textBox.Tag).Text = textBox.Text;
                        CheckItems();
                        // Tag is cleared before Hide because hiding the focused box raises
                        // LostFocus, and textBox_Leave would otherwise write the text a second
                        // time.
                        textBox.Tag = null;
                    }
                    textBox.Hide();
                    break;
                case Keys.Escape: 
                    // Clearing Tag first makes the LostFocus raised by Hide drop the text instead
                    // of committing it.
                    textBox.Tag = null;
                    textBox.Hide();
                    break;
            }
        }

        /// <summary>
        /// Commits a pending edit when the editor loses focus, then re-checks every row's
        /// placeholder count.
        /// </summary>
        private void textBox_Leave(object sender, EventArgs e)
        {
            if (textBox.Tag != null)
            {
                ((ListViewItem.ListViewSubItem)textBox.Tag).Text = textBox.Text;
                CheckItems();
                textBox.Tag = null;
            }
            textBox.Hide();
        }

        #endregion

        #region public static methods

        /// <summary>
        /// Base for an application's set of translatable strings. Public fields and properties hold
        /// the text, and those marked with DescriptionAttribute appear in the dialog, grouped by
        /// the description.
        /// </summary>
        public class Translations
        {
            public Translations() { }

            private CultureInfo currentCultureInfo;
            /// <summary>
            /// Internal, so Type.GetProperties(), which returns public properties only, never lists
            /// it as a translatable string.
            /// </summary>
            internal CultureInfo CurrentCultureInfo
            {
                get { return currentCultureInfo; }
                set { currentCultureInfo = value; }
            }

            private RegionInfo currentRegionInfo;
            internal RegionInfo CurrentRegionInfo
            {
                get { return currentRegionInfo; }
                set { currentRegionInfo = value; }

            }

            /// <summary>
            /// Sets a control's Text through reflection and returns how far its Bounds moved or
            /// resized. For example, an auto-sized label growing from width 35 to 60 gives a delta
            /// width of 25, with the other parts 0.
            /// </summary>
            public Rectangle SetText(Control c, string text)
            {
                Rectangle OldRect = (Rectangle)c.GetType().GetProperty("Bounds").GetValue(c, null);
                c.GetType().GetProperty("Text").SetValue(c, text, null);
                Rectangle NewRect = (Rectangle)c.GetType().GetProperty("Bounds").GetValue(c, null);
                Rectangle Delta = new Rectangle(NewRect.Left - OldRect.Left, NewRect.Top - OldRect.Top, NewRect.Width - OldRect.Width, NewRect.Height - OldRect.Height);
                return Delta;
            }

            /// <summary>
            /// Assigns the string to the public property named Key, or else to the public field of
            /// that name. Unknown keys are only logged, so extra entries in a resource file are
            /// ignored.
            /// </summary>
            internal void TranslateMember(string Key, string Value)
            {
                PropertyInfo pi = this.GetType().GetProperty(Key);
                if (pi != null)
                {
                    pi.SetValue(this, Value, null);
                }
                else
                {
                    FieldInfo fi = this.GetType().GetField(Key);
                    if (fi != null)
                    {
                        fi.SetValue(this, Value);
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine(string.Format("Translation property or field not found: {0}", Key));
                    }
                }
            }
        }

        /// <summary>
        /// Names a folder under the user's application data after Application.ProductName. When
        /// that is empty, it uses the executable's directory name with any extension removed, so a
        /// directory named Tools.v2 gives Tools.
        /// </summary>
        public static string ResourcePath
        {
            get
            {
                string r = Path.GetDirectoryName(Application.ExecutablePath);
                string AppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string AppDataFilename = Application.ProductName;
                if (string.IsNullOrEmpty(AppDataFilename))
                {
                    string[] e = r.Split(Path.DirectorySeparatorChar);
                    AppDataFilename = Path.ChangeExtension(e[e.Length - 1], null);
                }
                return Path.Combine(AppDataFolder, AppDataFilename);
            }
        }

        public static string UseLanguage
        {
            get { return useLanguage; }
            set { useLanguage = value; }
        }

        /// <summary>
        /// True when the scraped list contains the full tag or its part before the first hyphen;
        /// for example, pt-BR is accepted through pt.
        /// </summary>
        private bool CanTranslate
        {
            get
            {
                string s = Language;
                if (s.Contains('-'))
                {
                    s = s.Remove(s.IndexOf('-'));
                }
                return ((GoogleTranslations.ContainsKey(Language)) || GoogleTranslations.ContainsKey(s));
            }
        }

        private string Language
        {
            get { return language; }
            set { language = value; }
        }

        /// <summary>
        /// Returns the code CanTranslate matched, preferring the full tag over the base code, or an
        /// empty string when neither is listed.
        /// </summary>
        private string SupportedLangauge
        {
            get
            {
                string s = Language;
                if (s.Contains('-'))
                {
                    s = s.Remove(s.IndexOf('-'));
                }
                if (GoogleTranslations.ContainsKey(Language))
                {
                    return Language;
                }
                else if (GoogleTranslations.ContainsKey(s))
                {
                    return s;
                }
                else return "";
            }
        }

        private Translations Translation
        {
            get { return translation; }
            set { translation = value; }
        }

        /// <summary>
        /// Combo entry whose ToString gives the English culture name that is shown and sorted,
        /// while Value carries the IETF tag used in file names.
        /// </summary>
        private class LanguageComboBoxItem
        {
            public string Name;
            public string Value;

            public LanguageComboBoxItem(string Name, string Value)
            {
                this.Name = Name;
                this.Value = Value;
            }
            public override string ToString()
            {
                return Name;
            }
        }
        
        /// <summary>
        /// Shows the dialog modally. Only OK saves, under the language loaded at that moment, and
        /// only then is true returned; the using block disposes the dialog in both cases.
        /// </summary>
        public static bool Execute(Translations Translations, string TranslateTo)
        {
            using (TranslationDlg TransDlg = new TranslationDlg(Translations, TranslateTo))
            {
                if (TransDlg.ShowDialog() == DialogResult.OK)
                {
                    TransDlg.SaveTranslation(TransDlg.Language);
                }
                else return false;
            }
            return true;
        }
	
        /// <summary>
        /// Writes the en-US base file from the current values of the public fields and properties,
        /// but never overwrites an existing file. Null members are logged and skipped.
        /// </summary>
        public static void InitialTranslation(Translations Translations)
        {
            if (Translations != null)
            {
                string ResX = Path.Combine(ResourcePath, string.Format("PicasaDownloader.{0}.resource", "en-US"));
                if (!File.Exists(ResX))
                {
                    System.Diagnostics.Debug.WriteLine("Creating initial translation: " + ResX);
                    ResourceWriter writer = new ResourceWriter(ResX);
                    for (int i = 0; i < Translations.GetType().GetFields().Length; i++)
                    {
                        FieldInfo field = Translations.GetType().GetFields()[i];
                        if (field.GetValue(Translations) != null)
                            writer.AddResource(field.Name, field.GetValue(Translations).ToString());
                        else System.Diagnostics.Debug.WriteLine(string.Format("Field {0} is null", field.Name));
                    }

                    for (int i = 0; i < Translations.GetType().GetProperties().Length; i++)
                    {
                        PropertyInfo property = Translations.GetType().GetProperties()[i];
                        if (property.GetValue(Translations, null) != null)
                            writer.AddResource(property.Name, property.GetValue(Translations, null).ToString());
                        else System.Diagnostics.Debug.WriteLine(string.Format("Property {0} is null", property.Name));
                    }
                    writer.Close();
                }
            }
        }
	
        /// <summary>
        /// Applies a saved language file to f through TranslateMember. Returns false and leaves f
        /// unchanged when no file exists for that tag.
        /// </summary>
        public static bool Translate(string TranslatingTo, Translations f)
        {
            string ResX = Path.Combine(ResourcePath, string.Format("PicasaDownloader.{0}.resource", TranslatingTo));
            if (File.Exists(ResX))
            {
                ResourceReader reader = new ResourceReader(ResX);
                IDictionaryEnumerator enumerator = reader.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string Key = (string)enumerator.Key;
                    f.TranslateMember(Key, (string)enumerator.Value);
                }
                reader.Close();
            }
            else
            {
                return false;
            }
            return true;
        }

        #endregion

        #region private static methods

        /// <summary>
        /// Reads a web response into memory and decodes it with the charset from the Content-Type
        /// header, otherwise a charset= found in the body, otherwise ASCII.
        /// </summary>
        private static string DecodeData(WebResponse w)
        {
            string ContentCharSet = null;
            string header = w.Headers["content-type"];
            if (header != null)
            {
                int index = header.IndexOf("charset=");
                if (index != -1)
                {
                    // The 8 characters skipped are the length of charset=, so the rest of the
                    // header is taken as the name.
                    ContentCharSet = header.Substring(index + 8);
                     
                    System.Console.WriteLine("Detected Charset: " + ContentCharSet);
                }
            
            }
            // The body is buffered in a MemoryStream so it can be read once as ASCII to look for a
            // charset, then again with the chosen encoding.
            MemoryStream strm = new MemoryStream();
            byte[] buffer = new byte[1024];
            Stream stream = w.GetResponseStream();
            int count = stream.Read(buffer, 0, buffer.Length);
            while (count > 0)
            {
                strm.Write(buffer, 0, count);
                count = stream.Read(buffer, 0, buffer.Length);
            }
            stream.Close();

            if (ContentCharSet == null)
            {

                strm.Seek(0L, SeekOrigin.Begin);
                StreamReader strr = new StreamReader(strm, Encoding.ASCII);

                string content = strr.ReadToEnd();
                if (content != null)
                {
                    int index2 = content.IndexOf("charset=");
                    int endidx = -1;
                    if (index2 != -1)
                    {
                        // The name runs to the next double quote. For content="text/html;
                        // charset=utf-8", the substring is utf-8 plus the quote, and TrimEnd
                        // strips the quote.
                        endidx = content.IndexOf("\"",index2);
                        if (endidx != -1)
                        {
                            int pos = index2 + 8;
                            ContentCharSet = content.Substring(pos, endidx - pos + 1);
                            ContentCharSet = ContentCharSet.TrimEnd(new char[] { '>', '"' });
                            
                            System.Console.WriteLine("META: charset=" + ContentCharSet);
                        }
                    }
                }
            }

            Encoding encoding;
            if (ContentCharSet == null)
            {
                encoding = Encoding.ASCII;
            }
            else
            {
                try
                {
                    // An unknown charset name throws here and falls back to ASCII.
                    encoding = Encoding.GetEncoding(ContentCharSet);
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("Exception: GetEncoding: " + ContentCharSet);
                    System.Console.WriteLine(ex.ToString());
                    encoding = Encoding.ASCII;
                }
            }

            strm.Seek(0L, SeekOrigin.Begin);
            
            StreamReader reader = new StreamReader(strm, encoding);
            return reader.ReadToEnd();
        }

        #endregion

        #region private instance methods

        /// <summary>
        /// Rebuilds the list in three passes. Reflected members give the keys and default source
        /// text, the en-US file overrides the source column, and the target language's file fills
        /// the translation column.
        /// </summary>
        private void LoadTranslation(string TranslatingTo)
        {
            string ResX = string.Empty;
            Language = TranslatingTo;

            TranslationView.Items.Clear();
            TranslationView.Groups.Clear();

            for (int i = 0; i < Translation.GetType().GetFields().Length; i++)
            {
                FieldInfo field = Translation.GetType().GetFields()[i];
                string GroupName = "None";
                // Members without a DescriptionAttribute are skipped, so only described members
                // are shown and saved.
                DescriptionAttribute[] attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes.Length > 0)
                { GroupName = attributes[0].Description; }
                else { continue; }
                                     
                string Key = field.Name;
                string Value = field.GetValue(Translation).ToString();

                AddTranslationItem(Key, Value, GroupName);
            }

            for (int i = 0; i < Translation.GetType().GetProperties().Length; i++)
            {
                PropertyInfo field = Translation.GetType().GetProperties()[i];
                string GroupName = "None";
                DescriptionAttribute[] attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes.Length > 0)
                { GroupName = attributes[0].Description; }
                else { continue; }
                
                string Key = field.Name;
                string Value = field.GetValue(Translation, null).ToString();

                AddTranslationItem(Key, Value, GroupName);
            }

            ResX = Path.Combine(TranslationDlg.ResourcePath, string.Format("PicasaDownloader.{0}.resource", "en-US"));
            if (File.Exists(ResX))
            {
                System.Diagnostics.Debug.WriteLine("Loading translation: " + ResX);
                ResourceReader reader = new ResourceReader(ResX);
                IDictionaryEnumerator enumerator = reader.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string Key = (string)enumerator.Key;
                    string Value = (string)enumerator.Value;
                    string GroupName = "None";

                    // IndexOfKey finds rows by Name, which AddTranslationItem sets to the key.
                    int Index = TranslationView.Items.IndexOfKey(Key);
                    if (Index == -1)
                    {
                        // A key found only in the file gets a new row in group None, and its
                        // placeholder is replaced at once by the file's source text.
                        Index = this.AddTranslationItem(Key, "**Error**", GroupName);
                    }
                    TranslationView.Items[Index].SubItems[1].Text = Value;
                }
                reader.Close();
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Missing {translation: " + ResX);
            }
            TranslationView.Update();

            ResX = Path.Combine(TranslationDlg.ResourcePath, string.Format("PicasaDownloader.{0}.resource", Language));
            if (File.Exists(ResX))
            {
                System.Diagnostics.Debug.WriteLine("Loading translation: " + ResX);
                ResourceReader reader = new ResourceReader(ResX);
                IDictionaryEnumerator enumerator = reader.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string Key = (string)enumerator.Key;
                    string Value = (string)enumerator.Value;
                    string GroupName = "None";

                    int Index = TranslationView.Items.IndexOfKey(Key);
                    if (Index == -1)
                    {
                        // For a key found only in the target file, the source column keeps the
                        // **Error** placeholder.
                        Index = AddTranslationItem(Key, "**Error**", GroupName);
                    }
                    TranslationView.Items[Index].SubItems[2].Text = Value;
                }
                reader.Close();
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Missing translation: " + ResX);
            }
            // A width of -2 asks the list view to size the key column to its header.
            TranslationView.Columns[0].Width = -2;
            CheckItems();
        }
        
        /// <summary>
        /// Overwrites the file for TranslateTo with one entry per row. Each entry is keyed by the
        /// row's key text and holds the translation column, empty translations included.
        /// </summary>
        private void SaveTranslation(string TranslateTo)
        {
            Language = TranslateTo;
            string ResX = Path.Combine(ResourcePath, string.Format("PicasaDownloader.{0}.resource", TranslateTo));
            System.Diagnostics.Debug.WriteLine("Saving translation: " + ResX);

            ResourceWriter writer = new ResourceWriter(ResX);
            foreach (ListViewItem lvi in TranslationView.Items)
            {
                writer.AddResource(lvi.Text, lvi.SubItems[2].Text);
            }

            writer.Close();
        }

        /// <summary>
        /// Selects the combo item whose tag equals TranslateTo exactly, which raises
        /// SelectedIndexChanged and loads that language. The label stays none when no listed
        /// culture has this tag.
        /// </summary>
        private void SetLanguage(string TranslateTo)
        {
            Language = TranslateTo;
            label1.Text = "none";
            foreach (LanguageComboBoxItem IetfLanguageTag in languageSelector.Items)
            {
                if (IetfLanguageTag.Value.Equals(Language))
                {
                    this.languageSelector.SelectedItem = IetfLanguageTag;
                    if (CanTranslate)
                    {
                        label1.Text = IetfLanguageTag.Value + " | Google Translate available for: " + SupportedLangauge;
                    }
                    else
                    {
                        label1.Text = IetfLanguageTag.Value + " | Google Translate unavailable";
                    }
                    break;
                }
            }
        }

        private void AddLocales()
        {
            this.languageSelector.Items.Clear();
            // Lists specific and installed cultures by English name, and Sorted orders them by
            // that displayed name.
            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures | CultureTypes.InstalledWin32Cultures);
            foreach (CultureInfo ci in cultures)
                this.languageSelector.Items.Add(new LanguageComboBoxItem(ci.EnglishName, ci.IetfLanguageTag));
            this.languageSelector.Sorted = true;
        }

        /// <summary>
        /// Gets an HTML page from the internet specified by an Url
        /// </summary>
        /// <param name="url">An absolute Uri e.g. http://www.google.co.uk/ </param>
        private string GetWebPage(Uri url)
        {
            // Returns null on any failure, which callers handle like an empty page.
            using (WaitCursor wc = new WaitCursor())
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    return DecodeData(response);
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets supported languages from google and stores there real names 
        /// because the .net framework only translates to the standards which
        /// is not quite the same. e.g. zh-tw is an unknown .net identifier.
        /// </summary>
        private void SetGoogleLanguages()
        {
            // Fills GoogleTranslations by scraping option elements from the translation page; on
            // failure the map stays empty.
            GoogleTranslations.Clear();
            const string tl = "en";
            
            string Url = "http://www.google.com/translate_t?hl=" + tl + "";
            
            string page = GetWebPage(new Uri(Url));
            if (!string.IsNullOrEmpty(page))
            {
                // Each option gives a two-letter code, an optional hyphen with a two-character
                // suffix, a word-character name and an optional parenthesised suffix. Codes
                // already seen are skipped, so the first name wins.
                Regex e = new Regex("<option[ \\t]*value=\"(?<lang>..)(?<langsuffix>-..)?\">(?<name>[\\w]*)([ ])*(?<namesuffix>\\((\\w)*\\)?)?</option>");
                for (Match m = e.Match(page); m.Success; m = m.NextMatch())
                {
                    string tag = m.Groups["lang"].Value + m.Groups["langsuffix"].Value;
                    string namesuffix = (string.IsNullOrEmpty(m.Groups["namesuffix"].Value)) ? "" : " " + m.Groups["namesuffix"].Value;
                    string name = m.Groups["name"].Value + namesuffix;
                    System.Diagnostics.Debug.WriteLine( tag + " = " + name);
                    if (!GoogleTranslations.ContainsKey(tag))
                    {
                        GoogleTranslations.Add(tag, name);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the translation page to translate value from English into TranslatingTo. Returns
        /// the scraped text, or value itself when no page came back.
        /// </summary>
        private string Suggest(string TranslatingTo, string value)
        {
            
            string lang = TranslatingTo;
            //chinese variants have full name code
            if (lang.Contains("-") && !lang.StartsWith("zh"))
            {
                lang = lang.Remove(lang.IndexOf('-'));
            }

            const string tl = "en";
            string Url = "http://www.google.com/translate_t?hl=" + tl + "&ie=UTF-8&text=" + Uri.EscapeDataString(value ?? "") + "&langpair=" + string.Format("en|{0}",lang) + "";
            System.Diagnostics.Debug.WriteLine("Google Translate Url: " + Url);
            string page = GetWebPage(new Uri(Url));

            if (!string.IsNullOrEmpty(page))
            {
                // The last of the three capture groups holds the inner span text, which is
                // HTML-decoded.
                Regex regex = new Regex(@"<span id=result_box(.*)><span(.*)>(.*)</span></span>");
                Match match = regex.Match(page);
                GroupCollection g = match.Groups;
                if (g.Count == 4)
                {
                    string s = HttpUtility.HtmlDecode(g[g.Count - 1].Value);

                    // Single-digit numbers in parentheses become format placeholders, so Saved (0)
                    // files becomes Saved {0} files and CheckItem can compare counts with the
                    // source.
                    for (Match m = Regex.Match(s, @"\((\d)\)"); m.Success; m = m.NextMatch())
                    {
                        s = s.Replace(string.Format("({0})",m.Groups[1].Value),"{"+m.Groups[1].Value+"}");

                    }
                    return s;
                }
            }
            return value;
        }

        private void TranslateItem(ListViewItem lvi)
        {
            if (lvi == null) return;

            if ((lvi.SubItems.Count == 3))
            {
                // Sends the source column and overwrites the translation column, then resizes that
                // column with width -1 to fit its contents.
                lvi.SubItems[2].Text = this.Suggest(Language, lvi.SubItems[1].Text);
                TranslationView.Columns[2].Width = -1;
                CheckItem(lvi);
                TranslationView.Update();
            }
        }

        /// <summary>
        /// Colours a row red when its translation has a different number of single-digit
        /// placeholders than its source. Copied {0} of {1} against Copied {0} is 2 against 1, so
        /// the row turns red. Only counts are compared, not which numbers appear, and {10} is not
        /// counted.
        /// </summary>
        private void CheckItem(ListViewItem lvi)
        {
            if (Regex.Matches(lvi.SubItems[2].Text, @"{(\d)}").Count == Regex.Matches(lvi.SubItems[1].Text, @"{(\d)}").Count)
            {
                lvi.BackColor = SystemColors.Window;
            }
            else
            {
                lvi.BackColor = Color.Red;
            }
        }

        private void CheckItems()
        {
            foreach (ListViewItem lvi in TranslationView.Items)
            {
                CheckItem(lvi);
            }
            TranslationView.Update();
        }

        /// <summary>
        /// Adds a row with the key as both Name and text, the source value, and an empty
        /// translation, creating the named group on first use. Returns the new row's index.
        /// </summary>
        private int AddTranslationItem(string Key, string Value, string Group)
        {
            ListViewItem lvi = TranslationView.Items.Add(Key, Key, -1);
            lvi.SubItems.Add(Value);
            lvi.SubItems.Add("");

            if (TranslationView.Groups[Group] == null)
                TranslationView.Groups.Add(Group, Group);
            lvi.Group = TranslationView.Groups[Group];
            return lvi.Index;
        }
        #endregion
    }
}
