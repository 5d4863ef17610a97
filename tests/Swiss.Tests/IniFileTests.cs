/*
 * Exercises IniFile through xUnit. The tests cover file round trips with comments and renaming,
 * transient and demo instances, raw sections and comment handling, and typed reads and writes with
 * their fallbacks. They also cover AutoWrite, sections and keys, encrypted values, the
 * PropertyGrid bag and the application path helpers. xUnit creates a fresh instance for each test,
 * so every test gets its own temporary folder, which NewFile creates on demand and Dispose
 * deletes. Most tests use Transient instances and set Text directly; the file-based ones reopen
 * the path with a new IniFile to check what was really written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace Swiss.Tests {

    public class IniFileTests : IDisposable {
        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no dashes, so concurrent runs never share a
        /// folder. The folder is not created here.
        /// </summary>
        private string fFolder = Path.Combine(Path.GetTempPath(), "SwissTests" + Guid.NewGuid().ToString("N"));

        public void Dispose() {
            // The existence check matters because a test that never writes to disk leaves no
            // folder behind.
            if (Directory.Exists(fFolder)) Directory.Delete(fFolder, true);
        }

        private string NewFile(string aText) {
            string path = Path.Combine(fFolder, Guid.NewGuid().ToString("N") + ".ini");
            Directory.CreateDirectory(fFolder);
            File.WriteAllText(path, aText);
            return path;
        }

        [Fact]
        public void FileRoundTripKeepsComments() {
            // The text mixes an inline comment after a value, a comment-only line, a blank line
            // and a second section, all with bare "\n" line endings.
            string path = NewFile("[Main]\nName=Alpha ;the name\n;a note\n\n[Other]\nSize=1\n");
            // The target sits in a "sub" folder that does not exist yet, so Rename has to cope
            // with that.
            string renamed = Path.Combine(fFolder, "sub", "renamed.ini");
            using (IniFile ini = new IniFile(path)) {
                Assert.False(ini.Dirty);
                ini.WriteString("Main", "Colour", "blue", "added");
                Assert.True(ini.Dirty);
                ini.UpdateFile();
                Assert.False(ini.Dirty);
                ini.Rename(renamed);
                Assert.Equal(renamed, ini.FileName);
                // Renaming to the current name a second time must not throw.
                ini.Rename(renamed);
            }
            Assert.False(File.Exists(path));

            IniFile again = new IniFile(renamed);
            Assert.Equal("Alpha", again.ReadString("Main", "Name", ""));
            Assert.Equal("the name", again.ReadComment("Main", "Name"));
            Assert.Equal("blue", again.ReadString("Main", "Colour", ""));
            Assert.Equal("added", again.ReadComment("Main", "Colour"));
            string text = File.ReadAllText(renamed);
            Assert.Contains(";a note", text);
            // The new key has to land inside Main, after its comment line and before [Other].
            Assert.True(text.IndexOf(";a note") < text.IndexOf("Colour=blue") && text.IndexOf("Colour=blue") < text.IndexOf("[Other]"));
            again.Dispose();
            // After Dispose, Text reads as empty.
            Assert.Equal("", again.Text);
        }

        [Fact]
        public void TransientFileIsSavedOnlyUnderAName() {
            // A Transient instance ignores UpdateFile and keeps a null FileName. SaveToFile gives
            // it a name and clears Transient.
            IniFile ini = new IniFile(IniFileType.Transient);
            ini.Text = "[S]\nKey=Value\n";
            ini.UpdateFile();
            Assert.Null(ini.FileName);
            Assert.True(ini.Transient);

            string path = Path.Combine(fFolder, "saved.ini");
            ini.SaveToFile(path);
            Assert.False(ini.Transient);
            // The exact comparison shows the saved text uses Environment.NewLine instead of the
            // "\n" it was given, and has no extra lines.
            Assert.Equal("[S]" + Environment.NewLine + "Key=Value" + Environment.NewLine, File.ReadAllText(path));
            Assert.False(new IniFile(IniFileType.Demo).Transient);
        }

        [Fact]
        public void RawSectionsAndIgnoreComment() {
            IniFile ini = new IniFile(IniFileType.Transient);
            // RawSections and IgnoreComment are set before Text because they control how the
            // assigned text is parsed.
            ini.RawSections.Add("Raw");
            ini.IgnoreComment = true;
            // With IgnoreComment on, the ';' in the URL stays part of the value. The raw line
            // "alpha" has no '=', yet it is listed as a key, and its section yields no values.
            ini.Text = "[Raw]\nalpha\n[Url]\nLink=http://host/a;b\n";
            Assert.Equal("http://host/a;b", ini.ReadString("Url", "Link", ""));
            Assert.Equal(new[] { "alpha" }, ReadKeys(ini, "Raw"));
            Assert.StartsWith("[Raw]" + Environment.NewLine + "alpha" + Environment.NewLine, ini.Text);
            Assert.Empty(ini.ReadSectionValues("Raw"));

            ini.IgnoreComment = false;
            ini.Text = "[Url]\nLink=http://host/a;b\n";
            Assert.Equal("http://host/a", ini.ReadString("Url", "Link", ""));
            Assert.Equal("b", ini.ReadComment("Url", "Link"));
        }

        /// <summary>
        /// Copies the keys in order into an array, so Assert.Equal compares element by element.
        /// </summary>
        private static string[] ReadKeys(IniFile aIni, string aSection) {
            List<string> keys = new List<string>();
            foreach (string key in aIni.ReadSectionKeys(aSection)) keys.Add(key);
            return keys.ToArray();
        }

        private enum Shade { Light, Dark }

        [Fact]
        public void TypedValuesRoundTrip() {
            IniFile ini = new IniFile(IniFileType.Transient);
            // A leap day with seconds. ReadDate must return only the date part, and ReadTime only
            // the time of day.
            DateTime when = new DateTime(2024, 2, 29, 13, 45, 10);
            ini.WriteString("T", "String", "text");
            ini.WriteBool("T", "Bool", true);
            ini.WriteByte("T", "Byte", 200);
            ini.WriteInteger("T", "Int", -7);
            // 1L << 40 is 1099511627776, beyond int range, so this exercises the long overload.
            ini.WriteInteger("T", "Long", 1L << 40);
            ini.WriteDouble("T", "Double", 2.5);
            ini.WriteDate("T", "Date", when);
            ini.WriteTime("T", "Time", when);
            ini.WriteDateTime("T", "DateTime", when);
            ini.WriteEnum<Shade>("T", "Enum", Shade.Dark);
            ini.Write<ushort>("T", "Generic", 65000);
            ini.WriteObject("T", "Object", 12.25);
            // WriteStruct returns a checksum byte. ReadStruct returns the same byte and
            // ReadChecksum reads it back.
            byte check = ini.WriteStruct("T", "Struct", new byte[] { 1, 2, 255 });
            // The list is written from ints, but ReadList returns strings.
            ini.WriteList<int>("T", "List", new List<int> { 1, 2, 3 }, ',');
            ini.WriteDictionary("T", "Dict", new Dictionary<string, int> { { "a", 1 }, { "b", 2 } });

            Assert.Equal("text", ini.ReadString("T", "String", ""));
            Assert.True(ini.ReadBool("T", "Bool", false));
            Assert.Equal(200, ini.ReadByte("T", "Byte", 0));
            Assert.Equal(-7, ini.ReadInteger("T", "Int", 0));
            Assert.Equal(1L << 40, ini.ReadInteger("T", "Long", 0L));
            Assert.Equal(2.5, ini.ReadDouble("T", "Double", 0));
            Assert.Equal(when.Date, ini.ReadDate("T", "Date", DateTime.MinValue));
            Assert.Equal(when.TimeOfDay, ini.ReadTime("T", "Time", DateTime.MinValue).TimeOfDay);
            Assert.Equal(when, ini.ReadDateTime("T", "DateTime", DateTime.MinValue));
            Assert.Equal(Shade.Dark, ini.ReadEnum<Shade>("T", "Enum", Shade.Light));
            Assert.Equal((ushort)65000, ini.Read<ushort>("T", "Generic", 0));
            Assert.Equal(12.25, ini.ReadObject("T", "Object", 0.0));
            byte[] bytes = new byte[3];
            Assert.Equal(check, ini.ReadStruct("T", "Struct", ref bytes));
            Assert.Equal(new byte[] { 1, 2, 255 }, bytes);
            Assert.Equal(check, ini.ReadChecksum("T", "Struct"));
            Assert.Equal(new List<string> { "1", "2", "3" }, ini.ReadList("T", "List", ','));
            Assert.Equal(new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }, ini.ReadDictionary<string, int>("T", "Dict"));
        }

        [Fact]
        public void ReadsAcceptOtherFormsAndFallBackToDefaults() {
            IniFile ini = new IniFile(IniFileType.Transient);
            // Bool=5 reads as true and "1,5" reads as 1.5 like "1.5". Byte=300 is out of byte
            // range, so the default 9 comes back, and "maybe" gives the bool default. The hex
            // value does not fit the one-byte buffer, so ReadStruct returns 0 and leaves the
            // buffer as it was.
            ini.Text = "[T]\nBool=5\nPoint=1.5\nComma=1,5\nByte=300\nNoBool=maybe\nHex=0A0B\n";
            Assert.True(ini.ReadBool("T", "Bool", false));
            Assert.Equal(1.5, ini.ReadDouble("T", "Point", 0));
            Assert.Equal(1.5, ini.ReadDouble("T", "Comma", 0));
            Assert.Equal(9, ini.ReadByte("T", "Byte", 9));
            Assert.False(ini.ReadBool("T", "NoBool", false));
            Assert.Equal(4, ini.ReadInteger("T", "Missing", 4));
            byte[] wrongSize = new byte[] { 7 };
            Assert.Equal(0, ini.ReadStruct("T", "Hex", ref wrongSize));
            Assert.Equal(new byte[] { 7 }, wrongSize);
            Assert.False(ini.ValueExists("T", "Missing"));
        }

        [Fact]
        public void AutoWriteWritesMissingDefaults() {
            IniFile ini = new IniFile(IniFileType.Transient);
            // With AutoWrite on, reading a missing key stores the default. The key list shows the
            // empty string default is not stored, the other keys appear in read order, and true is
            // stored as "1".
            ini.AutoWrite = true;
            Assert.Equal(5, ini.ReadInteger("D", "Count", 5));
            Assert.Equal("x", ini.ReadString("D", "Name", "x"));
            Assert.True(ini.ReadBool("D", "On", true));
            Assert.Equal(Shade.Dark, ini.ReadEnum<Shade>("D", "Enum", Shade.Dark));
            Assert.Equal("", ini.ReadString("D", "Empty", ""));
            Assert.Equal(new[] { "Count", "Name", "On", "Enum" }, ReadKeys(ini, "D"));
            Assert.Equal("1", ini.ReadString("D", "On", ""));
        }

        [Fact]
        public void ColorSurvivesWriteAndRead() {
            IniFile ini = new IniFile(IniFileType.Transient);
            // Color goes through the generic Write and Read, and a missing key gives back the
            // default Blue.
            ini.Write<Color>("S", "K", Color.Red);
            Assert.Equal(Color.Red, ini.Read<Color>("S", "K", Color.Blue));
            Assert.Equal(Color.Blue, ini.Read<Color>("S", "Missing", Color.Blue));
        }

        [Fact]
        public void ReadDictionaryParsesReferenceTypeValues() {
            IniFile ini = new IniFile(IniFileType.Transient);
            // Reference-type values need converters: the Uri becomes a string when written and is
            // parsed back when read.
            ini.WriteDictionary("S", "Map", new Dictionary<int, Uri> { { 1, new Uri("http://a/") } }, uri => uri.ToString());
            Dictionary<int, Uri> map = ini.ReadDictionary<int, Uri>("S", "Map", text => new Uri(text));
            Assert.Equal(new Uri("http://a/"), map[1]);
        }

        [Fact]
        public void SectionsAndKeys() {
            IniFile ini = new IniFile(IniFileType.Transient);
            // Section and key lookups ignore case, as the lowercase and uppercase names below
            // show.
            ini.Text = "[A]\nOne=1\nTwo=2\n[B]\nThree=3\n";
            Assert.Equal(new[] { "A", "B" }, new List<string>(Strings(ini.ReadSections())).ToArray());
            Assert.Equal(new Dictionary<string, string> { { "One", "1" }, { "Two", "2" } }, ini.ReadSection("A"));
            Assert.Equal(new[] { "1", "2" }, Strings(ini.ReadSectionValues("A")));
            Assert.True(ini.SectionExists("a"));
            Assert.True(ini.ValueExists("a", "ONE"));
            ini.WriteString("A", "Four", "4");
            // A multi-line comment round-trips with its "\n". A comment on a missing key does not
            // create that key.
            ini.WriteComment("A", "Four", "line one\nline two");
            ini.WriteComment("A", "Nothing", "skipped");
            Assert.Equal("line one\nline two", ini.ReadComment("A", "Four"));
            Assert.False(ini.ValueExists("A", "Nothing"));
            // Four is appended after Two, keeping insertion order.
            Assert.Equal(new[] { "One", "Two", "Four" }, ReadKeys(ini, "A"));
            ini.DeleteKey("A", "two");
            Assert.False(ini.ValueExists("A", "Two"));
            ini.EraseSection("a");
            Assert.False(ini.SectionExists("A"));
            Assert.True(ini.SectionExists("B"));
            ini.Clear();
            Assert.Equal(0, ini.Count);
        }

        /// <summary>
        /// Converts a StringCollection to an array so it can be compared with Assert.Equal.
        /// </summary>
        private static string[] Strings(System.Collections.Specialized.StringCollection aList) {
            string[] result = new string[aList.Count];
            aList.CopyTo(result, 0);
            return result;
        }

        [Fact]
        public void EncryptedValueNeedsTheSameSaltAndKeys() {
            // The salt has the 8 bytes SaltAndKeys requires.
            SaltAndKeys keys = new SaltAndKeys("secret", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            string path = NewFile("");
            IniFile ini = new IniFile(path);
            // The value contains ';', which would otherwise start a comment. The check below shows
            // the file holds no plain text.
            ini.WriteEncryptedString("S", "Password", "p@ss;word", keys);
            ini.UpdateFile();
            Assert.DoesNotContain("p@ss", File.ReadAllText(path));

            IniFile again = new IniFile(path);
            Assert.Equal("p@ss;word", again.ReadEncryptedString("S", "Password", "", keys));
            // A missing key returns the default without decrypting anything.
            Assert.Equal("none", again.ReadEncryptedString("S", "Missing", "none", keys));
            SaltAndKeys other = new SaltAndKeys("other", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            // A different secret with the same salt must throw a CryptographicException or a
            // subclass of it.
            Assert.ThrowsAny<CryptographicException>(() => again.ReadEncryptedString("S", "Password", "", other));
        }

        [Fact]
        public void BagEditInAPropertyGridSavesTheFile() {
            string path = NewFile("[A]\nName=x ;the name\n;a note\n[B]\nName=y\n");
            IniFile ini = new IniFile(path);
            PropertyTable bag = ini.Bag;
            // There are two rows: the comment-only line makes none, and the two Name keys stay
            // apart because each row is keyed by section and name.
            PropertyDescriptorCollection rows = TypeDescriptor.GetProperties(bag);
            Assert.Equal(2, rows.Count);
            PropertyDescriptor row = rows[0];
            Assert.Equal("A", row.Category);
            Assert.Equal("Name", row.DisplayName);
            // The row's Description comes from the key's inline comment.
            Assert.Equal("the name", row.Description);
            Assert.Equal("y", rows[1].GetValue(bag));

            // Setting through the descriptor updates the file at once, and the other section's
            // Name is unchanged.
            row.SetValue(bag, "z");
            Assert.Equal("z", new IniFile(path).ReadString("A", "Name", ""));
            Assert.Equal("y", new IniFile(path).ReadString("B", "Name", ""));

            // With AutoUpdate off, the edit changes only the in-memory value and the file keeps
            // "y".
            ini.AutoUpdate = false;
            TypeDescriptor.GetProperties(ini.Bag)[1].SetValue(bag, "w");
            Assert.Equal("w", ini.ReadString("B", "Name", ""));
            Assert.Equal("y", new IniFile(path).ReadString("B", "Name", ""));
        }

        [Fact]
        public void AppFoldersAndNames() {
            string title = IniFile.AppTitle;
            Assert.False(string.IsNullOrEmpty(title));
            Assert.Equal(title + ".ini", IniFile.AppIni);
            // Each application folder ends in the title and exists on disk.
            foreach (string folder in new[] { IniFile.AppData, IniFile.AppLocalData, IniFile.AppDoc, IniFile.AppCommonDoc, IniFile.AppUserDoc, IniFile.AppCommonData, IniFile.AppUserData }) {
                Assert.Equal(title, Path.GetFileName(folder));
                Assert.True(Directory.Exists(folder));
            }
            Assert.Equal(IniFile.AppUserData, IniFile.AppData);
            Assert.True(File.Exists(Path.Combine(IniFile.AppDir, IniFile.AppExe)));
            Assert.EndsWith("\\" + title, IniFile.AppRegKey);
            // Accepts forms such as "v1.2 Build 7" or "v1.2.3 Build 45".
            Assert.Matches(@"^v\d+\.\d+(\.\d+)? Build \d+$", IniFile.AppVersion);
            Assert.Equal("About " + title, IniFile.AdjustCaption("About [appname]"));
            string caption = "[appname] settings";
            // The ref overload replaces "[appname]" in place, just as the returning overload does.
            IniFile.AdjustCaption(ref caption);
            Assert.Equal(title + " settings", caption);
            Assert.False(IniFile.PublicInstall);
            IniFile bare = new IniFile("SwissTests.ini");
            // A bare file name resolves into AppData. The delete removes any file created there.
            File.Delete(bare.FileName);
            Assert.Equal(Path.Combine(IniFile.AppData, "SwissTests.ini"), bare.FileName);
        }

        [Fact]
        public void TestStatusListsTestedOrUntestedMethods() {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // The console is redirected to capture TestStatus output and is restored in finally,
            // even if a call throws.
            Console.SetOut(output);
            try {
                new IniFile(IniFileType.Transient).TestStatus(true);
                new IniFile(IniFileType.Transient).TestStatus(false);
            } finally {
                Console.SetOut(console);
            }
            string text = output.ToString();
            Assert.Contains("IniFile.ReadString()=tested", text);
            Assert.Contains("IniFile.ReadEncryptedString()=untested", text);
            // Only the text before the first end marker is checked, so the TestStatus(true)
            // listing must contain no untested entries.
            Assert.DoesNotContain("=untested", text.Substring(0, text.IndexOf(";...End of test status")));
        }
    }
}
