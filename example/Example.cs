/*
 * Runs a settings window for an IniFile. The constructor opens the ini, writes defaults on the
 * first start, raises a start counter and saves. It then loads the text set Strings in the chosen
 * language and shows the ini's Bag in a PropertyGrid. ApplyTexts pushes the current Strings onto
 * the window, the button and the status label, so it has to run again after every translation. The
 * Translate button opens TranslationDlg; when that succeeds, the click handler translates, stores
 * the language, saves, and refreshes the grid and the texts.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Swiss
{
    /// <summary>
    /// A program that embeds the library: its settings file edited in a PropertyGrid, in a window
    /// whose texts the user can translate with the TranslationDlg.
    /// </summary>
    public class ExampleForm : Form
    {
        /// <summary>
        /// Each public string field is one text the user can translate. Its initial value is the
        /// source text, and its Description attribute labels where the text is used.
        /// </summary>
        public class Texts : TranslationDlg.Translations
        {
            [Description("Main window")]
            public string Caption = "[appname] settings";
            [Description("Main window")]
            public string TranslateButton = "Translate...";
            [Description("Messages")]
            public string SavedIn = "Changes are saved in {0}";
        }

        private IniFile Ini;
        private Texts Strings = new Texts();
        private PropertyGrid Grid = new PropertyGrid();
        private Button TranslateBtn = new Button();
        private Label StatusLabel = new Label();

        public ExampleForm(string IniFileName)
        {
            Ini = new IniFile(IniFileName);
            // The defaults are written only when General is missing, so the first start also
            // creates Window.Maximized, and later starts never overwrite values the user has
            // edited.
            if (!Ini.SectionExists("General"))
            {
                Ini.WriteString("General", "UserName", Environment.UserName, "Shown to other users");
                Ini.WriteInteger("General", "StartCount", 0);
                Ini.WriteBool("Window", "Maximized", false, "Start maximized");
            }
            // This runs on every start. On the first one it reads back the 0 written above and
            // stores 1; each later start adds one to the saved count.
            Ini.WriteInteger("General", "StartCount", Ini.ReadInteger("General", "StartCount", 0) + 1);
            Ini.UpdateFile();

            System.IO.Directory.CreateDirectory(TranslationDlg.ResourcePath);
            // This is called while Strings still holds the source texts, before Translate may
            // replace them.
            TranslationDlg.InitialTranslation(Strings);
            TranslationDlg.UseLanguage = Ini.ReadString("General", "Language", "");
            if (!string.IsNullOrEmpty(TranslationDlg.UseLanguage))
            {
                TranslationDlg.Translate(TranslationDlg.UseLanguage, Strings);
            }

            Grid.Dock = DockStyle.Fill;
            Grid.SelectedObject = Ini.Bag;
            TranslateBtn.Dock = DockStyle.Bottom;
            TranslateBtn.Click += new EventHandler(TranslateBtn_Click);
            StatusLabel.Dock = DockStyle.Bottom;
            Controls.Add(Grid);
            Controls.Add(TranslateBtn);
            Controls.Add(StatusLabel);
            ClientSize = new System.Drawing.Size(480, 360);
            ApplyTexts();
        }

        private void ApplyTexts()
        {
            Strings.SetText(this, IniFile.AdjustCaption(Strings.Caption));
            Strings.SetText(TranslateBtn, Strings.TranslateButton);
            Strings.SetText(StatusLabel, string.Format(Strings.SavedIn, Ini.FileName));
        }

        private void TranslateBtn_Click(object sender, EventArgs e)
        {
            // Offers de-DE as the starting language until a language has been chosen.
            string Language = string.IsNullOrEmpty(TranslationDlg.UseLanguage) ? "de-DE" : TranslationDlg.UseLanguage;
            if (TranslationDlg.Execute(Strings, Language))
            {
                TranslationDlg.Translate(TranslationDlg.UseLanguage, Strings);
                Ini.WriteString("General", "Language", TranslationDlg.UseLanguage);
                Ini.UpdateFile();
                // Reassigning the bag makes the grid rebuild its rows after the Language write.
                Grid.SelectedObject = Ini.Bag;
                ApplyTexts();
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new ExampleForm(args.Length > 0 ? args[0] : IniFile.AppIni));
        }
    }
}
