#define DEBUG

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using Microsoft.Win32;

namespace Swiss {

    /// <summary>
    /// Opens an INI file (if supplied) and returns a class that provides INI operations
    /// </summary>
    public class IniFile : System.Collections.CollectionBase, IDisposable {
        /// <summary>
        /// Unicode UTF8, no BOM
        /// </summary>
        public static Encoding IniFileEncoding = new UTF8Encoding(false);

        private class SectionSorter : IComparer {
            public int Compare(object x, object y) {
                IniFileLine xLine = (IniFileLine)x;
                IComparable xOb = xLine.Section;
                IniFileLine yLine = (IniFileLine)y;
                IComparable yOb = yLine.Section;
                return xOb.CompareTo(yOb);
            }
        }
        internal class IniFileLine {

            public IniFileLine(string aSection, string aKey, string aValue, string aComment) {
                Section = aSection.Trim();
                Key = aKey.Trim();
                // A null or empty value is kept as it is. Null values come from parsed lines that
                // have no '='.
                Value = String.IsNullOrEmpty(aValue) ? aValue : aValue.Trim();
                Comment = String.IsNullOrEmpty(aComment) ? String.Empty : aComment.Trim();
            }

            /// <summary>
            /// Throws when aValue is null.
            /// </summary>
            public IniFileLine(string aSection, string aKey, object aValue, string aComment)
                : this(aSection, aKey, aValue.ToString(), aComment) {
                /* NOP */
            }

            public string Comment {
                get {
                    return _comment;
                }
                set {
                    _comment = value;
                }
            }

            public string Key {
                get {
                    return _key;
                }
                set {
                    _key = value;
                }
            }

            public string Section {
                get {
                    return _section;
                }
                set {
                    _section = value;
                }
            }

            public string Value {
                get {
                    return _value;
                }
                set {
                    _value = value;
                }
            }

            private string _comment;

            private string _key;

            private string _section;

            private string _value;
        }

        /// <summary>
        /// Test flag to list untested attributes
        /// </summary>
        private class IsTestedAttribute : Attribute {
            public override string ToString() {
                return "Tested";
            }
        }
        private PropertyTable fBag = new PropertyTable();

        private bool fDirty;

        private static bool fPublicInstall = false;

        private static string publicSid = "S-1-5-18";

        /// <summary>
        /// PublicInstall is decided once, when the class loads, and it decides which folders
        /// AppData and AppDoc point to.
        /// </summary>
        static IniFile() {
            CommentPadding = 72;
            AppBuildSuffix = false;
            PublicInstall = _GetPublicInstall();
        }

        /// <summary>
        /// Initializes a new instance of the IniFile class.
        /// </summary>
        public IniFile() {
            // Be default we do not ignore comments.
            IgnoreComment = false;

            // one-to-one with file name on disk
            Transient = false;

            AutoUpdate = true;

            // set to true if you want this class to fill in any missing
            // defaults when you do read operations. Which means it writes
            // values back to the file
            AutoWrite = false;

            RawSections = new List<String>();

            //add event handler
            fBag.SetValue += new PropertySpecEventHandler(_Bag_SetValue);
        }

        /// <summary>
        /// In memory and Demo IniFile types.
        /// </summary>
        /// <param name="type"></param>
        public IniFile(IniFileType type)
            : this() {
            Transient = type == IniFileType.Transient;
        }

        /// <summary>
        /// Initializes a new instance of the IniFile class and reads
        /// the data from the specified file.
        /// </summary>
        /// <param name="IniFileName">The file to read and parse</param>
        public IniFile(string IniFileName)
            : this() {
            LoadFromFile(IniFileName);
        }

        /// <summary>
        /// Gets the initialized APPDATA folder path for the application, create new if not found.
        /// </summary>
        public static string AppData {
            get {
                // The per-machine folder is used only when the registry check at class load found
                // a public install. Every access creates the folder if it is missing.
                string APPDATA = Environment.GetFolderPath(PublicInstall ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData);
                string ACTRLIB = Path.Combine(APPDATA, AppTitle);
                if (!Directory.Exists(ACTRLIB))
                    Directory.CreateDirectory(ACTRLIB);
                return ACTRLIB;
            }
        }

        /// <summary>
        /// Gets the initialized LOCAL_APPDATA folder path for the application, create new if not found.
        /// </summary>
        public static string AppLocalData {
            get {
                string LOCALDIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppTitle);
                if (!Directory.Exists(LOCALDIR))
                    Directory.CreateDirectory(LOCALDIR);
                return LOCALDIR;
            }
        }

        /// <summary>
        ///  Gets the path to this application folder, with executable filename stripped off.
        /// </summary>
        public static string AppDir {
            get {
                return Path.GetDirectoryName(Application.ExecutablePath);
            }
        }

        /// <summary>
        /// Gets the path to the Documents folder for the application, create new if not found.
        /// </summary>
        public static string AppDoc {
            get {
                string DOCS = Environment.GetFolderPath(PublicInstall ? Environment.SpecialFolder.CommonDocuments : Environment.SpecialFolder.MyDocuments);
                string DOCSDIR = Path.Combine(DOCS, AppTitle);
                if (!Directory.Exists(DOCSDIR))
                    Directory.CreateDirectory(DOCSDIR);
                return DOCSDIR;
            }
        }
        /// <summary>
        /// Gets the path to the Common Documents folder for the application, create new if not found.
        /// </summary>
        public static string AppCommonDoc {
            get {
                string DOCS = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                string DOCSDIR = Path.Combine(DOCS, AppTitle);
                if (!Directory.Exists(DOCSDIR))
                    Directory.CreateDirectory(DOCSDIR);
                return DOCSDIR;
            }
        }
        /// <summary>
        /// Gets the path to the User Documents folder for the application, create new if not found.
        /// </summary>
        public static string AppUserDoc {
            get {
                string DOCS = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string DOCSDIR = Path.Combine(DOCS, AppTitle);
                if (!Directory.Exists(DOCSDIR))
                    Directory.CreateDirectory(DOCSDIR);
                return DOCSDIR;
            }
        }

        /// <summary>
        /// Gets the initialized COMMON_APPDATA folder path for the application, create new if not found.
        /// </summary>
        public static string AppCommonData {
            get {
                string COMMON_APPDATA = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string ACTRLIB = Path.Combine(COMMON_APPDATA, AppTitle);
                if (!Directory.Exists(ACTRLIB))
                    Directory.CreateDirectory(ACTRLIB);
                return ACTRLIB;
            }
        }

        /// <summary>
        /// Gets the initialized USER_APPDATA folder path for the application, create new if not found.
        /// </summary>
        public static string AppUserData {
            get {
                string USER_APPDATA = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string ACTRLIB = Path.Combine(USER_APPDATA, AppTitle);
                if (!Directory.Exists(ACTRLIB))
                    Directory.CreateDirectory(ACTRLIB);
                return ACTRLIB;
            }
        }

        /// <summary>
        /// Gets the file name of this application inifile ie AppTitle + ".ini";
        /// </summary>
        public static string AppIni {
            get {
                return AppTitle + ".ini";
            }
        }

        /// <summary>
        /// Gets the file name of this application executable.
        /// </summary>
        public static string AppExe {
            get {
                // Removes the ".vshost" part so the name matches the real executable when run
                // under the Visual Studio host.
                return Path.GetFileName(Application.ExecutablePath).Replace(".vshost", "");
            }
        }

        /// <summary>
        /// Gets the registry path for this application.
        /// </summary>
        public static string AppRegKey {
            get {
                if (String.IsNullOrEmpty(Application.CompanyName))
                    return "SOFTWARE\\" + AppTitle;
                else
                    return "SOFTWARE\\" + Application.CompanyName + "\\" + AppTitle;
            }
        }

        public static void AdjustCaption(ref string caption) {
            if (caption.Contains("[appname]"))
                caption = caption.Replace("[appname]", AppTitle);
        }

        public static string AdjustCaption(string caption) {
            if (caption.Contains("[appname]"))
                return caption.Replace("[appname]", AppTitle);
            else return caption;
        }

        /// <summary>
        /// Gets The full title of the application with and optional buildsuffix according to the BuildSuffix flag
        /// </summary>
        public static string AppTitle {
            get {
                string temp = string.Empty;
                if (string.IsNullOrEmpty(Application.ProductName)) {
                    // Without a product name, the last folder of the executable path is used, with
                    // any extension stripped.
                    string[] paths = AppDir.Split(Path.DirectorySeparatorChar);
                    temp = Path.ChangeExtension(paths[paths.Length - 1], null);
                } else {
                    temp = Application.ProductName;
                }
                // When AppBuildSuffix is set, the title and therefore every app folder name and
                // the ini name include the version.
                if (AppBuildSuffix) temp += " " + AppVersion;
                return temp;
            }
        }

        /// <summary>
        /// Gets the version of the application with the build prepended with 'v'
        /// </summary>
        public static string AppVersion {
            get {
                string temp = Application.ProductVersion;
                int index = temp.LastIndexOf('.');
                temp = temp.Remove(index, 1);
                temp = temp.Insert(index, " Build ");
                return "v" + temp;
            }
        }

        public static bool AppBuildSuffix { get; set; }

        /// <summary>
        /// CommentPadding Constant = 72, Adds Padding between Key/Value and Comment.
        /// Expects... > MaxKeyLength(maybe 30)+MaxValueLength(maybe 40) = 70, Set to Big Enough...
        /// 
        /// ;Key=Value
        ///  |<----->|
        /// Padding Length
        /// 
        /// </summary>
        public static int CommentPadding { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether auto update is used
        /// </summary>
        public bool AutoUpdate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether auto while reading an ini file
        /// defaults will be written out.
        /// </summary>
        public bool AutoWrite { get; set; }

        /// <summary>
        /// Gets a dictionary of all INI keys as a PropertyTable
        /// </summary>
        public PropertyTable Bag {
            // Rebuilds the property table from the current lines on every get, so edits made
            // through an older reference to the bag are lost.
            get {
                fBag.Properties.Clear();
                // prefill in the old properties if any
                foreach (IniFileLine line in this) {
                    int index = fBag.Properties.Add(new PropertySpec(line.Key, typeof(string), line.Section, line.Comment));
                    fBag[fBag.Properties[index].Key] = line.Value;
                }
                return fBag;
            }
            set {
                fBag = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the file is dirty and needs to be
        /// saved to disk.
        /// </summary>
        public bool Dirty {
            get {
                return fDirty;
            }
            set {
                fDirty = value;
            }
        }

        /// <summary>
        /// Gets a value indicating the target file name on disk
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether we ignore Comments.
        /// </summary>
        public bool IgnoreComment { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is loaded with a public install.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [public install]; otherwise, <c>false</c>.
        /// </value>
        public static bool PublicInstall {
            get { return fPublicInstall; }
            private set { fPublicInstall = value; }
        }

        public List<string> RawSections { get; set; }

        /// <summary>
        /// Gets or sets the text of the file that is based on this object.
        /// </summary>
        [IsTested]
        public string Text {
            [IsTested]
            get {
                return _GetText();
            }
            [IsTested]
            set {
                _SetText(value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if this is a transient 
        /// file. Transient IniFiles do not persist changes to disk
        /// </summary>
        public bool Transient { get; set; }

        /// <summary>
        /// Gets or sets the line at the specified index.
        /// </summary>
        /// <param name="index">The index of the line.</param>
        [IsTested]
        private IniFileLine this[int index] {
            get {
                return (IniFileLine)List[index];
            }
            set {
                fDirty = true;
                List[index] = value;
            }
        }

        #region Class methods

        /// <summary>
        /// Clears this instance.
        /// </summary>
        [IsTested]
        public new void Clear() {
            base.Clear();
            fDirty = true;
        }

        /// <summary>
        /// Deletes a section key of a section if the section exists on the file
        /// </summary>
        /// <param name="aSection">Section of the file.</param>
        /// <param name="aKey">Key to be deleted from the specified section.</param>
        [IsTested]
        public void DeleteKey(string aSection, string aKey) {
            // Removes only the first matching line, and returns before the changed list is
            // enumerated again.
            foreach (IniFileLine line in this) {
                if (line.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase) && line.Key.Equals(aKey, StringComparison.OrdinalIgnoreCase)) {
                    Remove(line);
                    return;
                }
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose() {
            // Dispose does not save. It clears the lines, which also sets fDirty.
            if (Dirty && !Transient) {
                Debug.WriteLine("Warning: IniFile modified but not saved!");
            }
            Text = "";
        }

        /// <summary>
        /// Deletes all the settings present in the specified section if the section exists
        /// </summary>
        /// <param name="aSection">Section to be removed from the file.</param>
        [IsTested]
        public void EraseSection(string aSection) {
            // Walks backwards so that removing a line does not shift the indexes still to be
            // visited.
            for (int i = Count - 1; i >= 0; i--) {
                if (this[i].Section.Equals(aSection, StringComparison.OrdinalIgnoreCase)) {
                    fDirty = true;
                    RemoveAt(i);
                }
            }
        }

        void IDisposable.Dispose() {
            Dispose();
        }

        /// <summary>
        /// Loads the file from the given filename.
        /// </summary>
        /// <param name="aFileName">Name of a file.</param>
        [IsTested]
        public void LoadFromFile(string aFileName) {
            _SetFileName(aFileName);
            if (!Directory.Exists(Path.GetDirectoryName(FileName)))
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            if (!File.Exists(FileName)) {
                FileStream stream = File.Create(FileName);
                stream.Close();
            }

            using (StreamReader sr = new StreamReader(FileName, IniFileEncoding)) {
                Text = sr.ReadToEnd();
            }
            fDirty = false;
        }

        public T Read<T>(string aSection, string aKey, T aDefaultValue) {
            Type myType = typeof(T);
            switch (myType.Name) {
                case "String":
                    return (T)(object)ReadString(aSection, aKey, (string)(object)aDefaultValue);
                case "Byte":
                case "Int16":
                case "UInt16":
                case "Int32":
                case "UInt32":
                case "Int64":
                case "UInt64":
                    // Integral types go through their static Parse(string). An unparsable stored
                    // value throws TargetInvocationException instead of falling back to the
                    // default.
                    MethodInfo theMethod = typeof(T).GetMethod("Parse", new Type[] { typeof(string) });
                    return (T)theMethod.Invoke(null, new object[] { ReadString(aSection, aKey, aDefaultValue.ToString()) });
                case "Boolean":
                    return (T)(object)ReadBool(aSection, aKey, (bool)(object)aDefaultValue);
                case "Double":
                    return (T)(object)ReadDouble(aSection, aKey, (double)(object)aDefaultValue);
                case "DateTime":
                    DateTime d = (DateTime)(object)aDefaultValue;
                    // A default value with no time part is read as a date. One on day zero (Ticks
                    // below one day) is read as a time of day. Anything else is read as a full
                    // DateTime. The default therefore decides the format that is parsed.
                    if (d.Date.Ticks == d.Ticks)
                        return (T)(object)ReadDate(aSection, aKey, (DateTime)(object)aDefaultValue);
                    else if (d.Date.Ticks == 0)
                        return (T)(object)ReadTime(aSection, aKey, (DateTime)(object)aDefaultValue);
                    else
                        return (T)(object)ReadDateTime(aSection, aKey, (DateTime)(object)aDefaultValue);
                case "Byte[]":
                    byte[] bytval = (byte[])(object)aDefaultValue;
                    // The returned checksum is dropped. The array passed in as the default is
                    // filled in place and returned.
                    ReadStruct(aSection, aKey, ref bytval);
                    return (T)(object)bytval;
                case "UInt16[]":
                    ushort[] wordval = (ushort[])(object)aDefaultValue;
                    ReadStruct(aSection, aKey, ref wordval);
                    return (T)(object)wordval;
                case "UInt32[]":
                    uint[] dwordval = (uint[])(object)aDefaultValue;
                    ReadStruct(aSection, aKey, ref dwordval);
                    return (T)(object)dwordval;
                case "Color":
                    string ss = ReadString(aSection, aKey, ((System.Drawing.Color)(object)aDefaultValue).Name);
                    // Color.FromName gives an unknown color with that name when the string matches
                    // no known color. Write<T> stores the color's name.
                    return (T)(object)System.Drawing.Color.FromName(ss);
                default:
                    Debug.WriteLine(String.Format("Unsupported Type '{0}' for 'Read<T>'", myType.Name));
                    return aDefaultValue;
            }
        }

        /// <summary>
        /// Return a Boolean value for the specified key or AValue if the key does not exist.
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aDefaultValue">Value to return if such a key does not exist.</param>
        /// <returns>Boolean representation of the value.</returns>
        [IsTested]
        public bool ReadBool(string aSection, string aKey, bool aDefaultValue) {
            // Accepts "True"/"False" and also integers, where any nonzero value counts as true.
            // The integer form is written back as 1 or 0 only when AutoWrite is on.
            if (ValueExists(aSection, aKey)) {
                bool temp = aDefaultValue;
                if (bool.TryParse(ReadString(aSection, aKey, aDefaultValue.ToString()), out temp)) { return temp; }
                int temp2 = aDefaultValue ? 1 : 0;
                if (int.TryParse(ReadString(aSection, aKey, aDefaultValue.ToString()), out temp2)) {
                    if (AutoWrite) WriteBool(aSection, aKey, temp2 == 0 ? false : true);
                    return temp2 == 0 ? false : true;
                }
            }
            // This line is also reached when the key exists but parses neither as bool nor as int.
            // With AutoWrite on, the unreadable value is then overwritten with the default.
            if (AutoWrite) WriteBool(aSection, aKey, aDefaultValue);
            return aDefaultValue;
        }

        /// <summary>
        /// Return a Byte value for the specified key or AValue if the key does not exist.
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aDefaultValue">Value to return if such a key does not exist.</param>
        /// <returns>value of key or default value</returns>
        [IsTested]
        public byte ReadByte(string aSection, string aKey, byte aDefaultValue) {
            int temp;

            if (!ValueExists(aSection, aKey) || !int.TryParse(ReadString(aSection, aKey, aDefaultValue.ToString()), out temp)) {
                if (AutoWrite) WriteByte(aSection, aKey, aDefaultValue);
                return aDefaultValue;
            }
            // Values that parse as int but fall outside 0–255 return the default without being
            // written back.
            return (temp < 0 || temp > 255) ? aDefaultValue : (byte)temp;
        }

        /// <summary>
        /// Return a CheckSum value based on string value or AValue if the key does not exist.
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        public byte ReadChecksum(string aSection, string aKey) {
            return CalcCheckSum(ReadString(aSection, aKey, ""));
        }

        /// <summary>
        /// Return the comment of the specified key.
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <returns>Comment. Empty string if the key does not exist.</returns>
        [IsTested]
        public string ReadComment(string aSection, string aKey) {
            foreach (IniFileLine line in this) {
                if (line.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase) && line.Key.Equals(aKey, StringComparison.OrdinalIgnoreCase)) {
                    return line.Comment.Replace(@"\r", "\r").Replace(@"\n", "\n").Replace(@"\t", "\t");
                }
            }
            return "";
        }

        /// <summary>
        /// Returns a DateTime value for the specified key
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aDefaultValue">Value to return if such a key does not exist</param>
        [IsTested]
        public DateTime ReadDate(string aSection, string aKey, DateTime aDefaultValue) {
            // The value is read before the existence check. With AutoWrite on, that read may
            // already have written the default as a full DateTime string, and WriteDate then
            // overwrites it.
            string temp = ReadString(aSection, aKey, aDefaultValue.ToString());
            DateTime d = new DateTime();
            if (!ValueExists(aSection, aKey) || !DateTime.TryParse(temp, out d)) {
                if (AutoWrite) WriteDate(aSection, aKey, aDefaultValue);
                return aDefaultValue.Date;
            }
            return d.Date;
        }

        /// <summary>
        /// Return a DateTime value for the specified key
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aDefaultValue">Value to return if such a key does not exist</param>
        [IsTested]
        public DateTime ReadDateTime(string aSection, string aKey, DateTime aDefaultValue) {
            string temp = ReadString(aSection, aKey, aDefaultValue.ToString());
            DateTime d = new DateTime();
            if (!ValueExists(aSection, aKey) || !DateTime.TryParse(temp, out d)) {
                if (AutoWrite) WriteDateTime(aSection, aKey, aDefaultValue);
                return aDefaultValue;
            }
            return d;
        }

        /// <summary>
        /// Reads a dictionary 
        /// </summary>
        /// <typeparam name="T">Key Type of Dictionary</typeparam>
        /// <typeparam name="U">Value Type of Dictionary</typeparam>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <returns></returns>
        public Dictionary<T, U> ReadDictionary<T, U>(string aSection, string aKey) {
            Dictionary<T, U> result = new Dictionary<T, U>();
            // Items are stored as "<key>.Count" plus "<key>_001.Key" and "<key>_001.Value",
            // numbered from 1. With more than 999 items the numbers simply grow wider.
            // Dictionary.Add throws if two stored keys read back as equal.
            int Count = ReadInteger(aSection, string.Format("{0}.Count", aKey), 0);
            for (int i = 1; i <= Count; i++) {
                T key = Read<T>(aSection, string.Format("{0}_{1:000}.Key", aKey, i), default(T));
                U value = Read<U>(aSection, string.Format("{0}_{1:000}.Value", aKey, i), default(U));
                result.Add(key, value);
            }
            return result;
        }

        /// <summary>
        /// Reads a dictionary 
        /// </summary>
        /// <typeparam name="T">Key Type of Dictionary</typeparam>
        /// <typeparam name="U">Value Type of Dictionary</typeparam>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <returns></returns>
        public Dictionary<T, U> ReadDictionary<T, U>(string aSection, string aKey, Func<string, U> aParse) {
            Dictionary<T, U> result = new Dictionary<T, U>();
            int Count = ReadInteger(aSection, string.Format("{0}.Count", aKey), 0);
            for (int i = 1; i <= Count; i++) {
                T key = Read<T>(aSection, string.Format("{0}_{1:000}.Key", aKey, i), default(T));
                // A reference type has no default(U) to call ToString on, so it gets an empty string.
                U value = aParse(ReadString(aSection, string.Format("{0}_{1:000}.Value", aKey, i), default(U) == null ? string.Empty : default(U).ToString()));
                result.Add(key, value);
            }
            return result;
        }

        /// <summary>
        /// Return a double value for the specified key or AValue if the key does not exist.
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aDefaultValue">Value to return if such a key does not exist.</param>
        [IsTested]
        public double ReadDouble(string aSection, string aKey, double aDefaultValue) {
            double temp;
            // Accepts both '.' and ',' as the decimal mark by turning either into the current
            // culture's mark. This also means a value such as "1,234.5" does not parse.
            if (!ValueExists(aSection, aKey) || !FixTryParse(ReadString(aSection, aKey, aDefaultValue.ToString()), out temp)) {
                if (AutoWrite) WriteDouble(aSection, aKey, aDefaultValue);
                temp = aDefaultValue;
            }
            return temp;
        }

        public string ReadEncryptedString(string aSection, string aKey, string aDefault, SaltAndKeys aSaltAndKeys) {
            if (ValueExists(aSection, aKey)) {
                using (EncryptIt enc = new EncryptIt(aSaltAndKeys)) {
                    return enc.Decrypt(this.ReadString(aSection, aKey, ""));
                }
            } else {
                return aDefault;
            }
        }

        /// <summary>
        /// Returns a Enum value for the specified key
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aDefaultValue">Value to return if such a key does not exist</param>
        [IsTested]
        public T ReadEnum<T>(string aSection, string aKey, Enum aDefaultValue) {
            T retVal = default(T);
            string temp = aDefaultValue.ToString();
            if (ValueExists(aSection, aKey))
                temp = ReadString(aSection, aKey, temp);
            else
                if (AutoWrite) WriteEnum<T>(aSection, aKey, aDefaultValue);
            string[] names = Enum.GetNames(typeof(T));
            for (int i = 0; i < names.Length; i++) {
                string Name = names[i];
                // Compares the enum member names to the stored text case-sensitively. When nothing
                // matches, the result is default(T), not the default that was passed in.
                if (((T)Enum.Parse(typeof(T), Name)).ToString().Equals(temp))
                    retVal = (T)Enum.Parse(typeof(T), Name);
            }
            return retVal;
        }

        /// <summary>
        /// Return an integer value for the specified key or AValue if the key does not exist.
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aDefaultValue">Value to return if such a key does not exist.</param>
        [IsTested]
        public int ReadInteger(string aSection, string aKey, int aDefaultValue) {
            int temp;
            if (!ValueExists(aSection, aKey) || !int.TryParse(ReadString(aSection, aKey, aDefaultValue.ToString()), out temp)) {
                if (AutoWrite) WriteInteger(aSection, aKey, aDefaultValue);
                return aDefaultValue;
            }
            return temp;
        }

        /// <summary>
        /// Return an long (Int64) value for the specified key or AValue if the key does not exist.
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aDefaultValue">Value to return if such a key does not exist.</param>
        [IsTested]
        public long ReadInteger(string aSection, string aKey, long aDefaultValue) {
            long temp;
            if (!ValueExists(aSection, aKey) || !long.TryParse(ReadString(aSection, aKey, aDefaultValue.ToString()), out temp)) {
                if (AutoWrite) WriteInteger(aSection, aKey, aDefaultValue);
                return aDefaultValue;
            }
            return temp;
        }

        /// <summary>
        /// Reads a string of all key values separated by aDelim.
        /// </summary>
        /// <param name="aSection">Section in which the key is in.</param>
        /// <param name="aKey">Key to keep the settings in.</param>
        /// <param name="aDelimiter">Char used to separate values in Key</param>
        /// <returns>List of strings</returns>
        public List<string> ReadList(string aSection, string aKey, char aDelimiter) {
            List<string> result = new List<string>();
            string temp = ReadString(aSection, aKey, string.Empty);
            string[] split = temp.Split(aDelimiter);
            // Empty and whitespace-only items are dropped and each item is trimmed. This matches
            // WriteList, which joins items with the delimiter plus a space.
            foreach (string S in split) if (!string.IsNullOrWhiteSpace(S)) result.Add(S.Trim());
            return result;
        }

        public object ReadObject(string aSection, string aKey, object aDefaultValue) {
            Type theType = aDefaultValue.GetType();
            switch (theType.Name) {
                case "String":
                    return ReadString(aSection, aKey, (string)aDefaultValue);
                case "Byte":
                    return Read(aSection, aKey, (byte)aDefaultValue);
                case "Int16":
                    return Read(aSection, aKey, (Int16)aDefaultValue);
                case "UInt16":
                    return Read(aSection, aKey, (UInt16)aDefaultValue);
                case "Int32":
                    return Read(aSection, aKey, (Int32)aDefaultValue);
                case "UInt32":
                    return Read(aSection, aKey, (UInt32)aDefaultValue);
                case "Int64":
                    return Read(aSection, aKey, (Int64)aDefaultValue);
                case "UInt64":
                    return Read(aSection, aKey, (UInt64)aDefaultValue);
                case "Boolean":
                    return ReadBool(aSection, aKey, (bool)aDefaultValue);
                case "Double":
                    return ReadDouble(aSection, aKey, (double)aDefaultValue);
                case "DateTime":
                    DateTime d = (DateTime)aDefaultValue;
                    if (d.Date.Ticks == d.Ticks)
                        return ReadDate(aSection, aKey, (DateTime)aDefaultValue);
                    else if (d.Date.Ticks == 0)
                        return ReadTime(aSection, aKey, (DateTime)aDefaultValue);
                    else
                        return ReadDateTime(aSection, aKey, (DateTime)aDefaultValue);
                case "Byte[]":
                    byte[] bytval = (byte[])aDefaultValue;
                    ReadStruct(aSection, aKey, ref bytval);
                    return bytval;
                case "UInt16[]":
                    ushort[] wordval = (ushort[])aDefaultValue;
                    ReadStruct(aSection, aKey, ref wordval);
                    return wordval;
                case "UInt32[]":
                    uint[] dwordval = (uint[])aDefaultValue;
                    ReadStruct(aSection, aKey, ref dwordval);
                    return dwordval;
                default:
                    Debug.WriteLine(String.Format("Unsupported Type '{0}' for 'Read<T>'", theType.Name));
                return aDefaultValue;
            }
        }

        /// <summary>
        /// Returns all keys in specified section by a hash (Dictionary type) or empty dictionary if section does not exist
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        [IsTested]
        public Dictionary<string, string> ReadSection(string aSection) {
            Dictionary<string, string> tmp = new Dictionary<string, string>();

            // Matches the section case-sensitively, unlike ReadString. Duplicate keys in the
            // section make Dictionary.Add throw.
            foreach (IniFileLine line in this)
                if (line.Section.Equals(aSection) && line.Key.Trim().Length != 0)
                    tmp.Add(line.Key, line.Value);
            return tmp;
        }

        /// <summary>
        /// Returns all keys within the specified section.
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        [IsTested]
        public StringCollection ReadSectionKeys(string aSection) {
            StringCollection result = new StringCollection();

            foreach (IniFileLine line in this)
                if (line.Section.Equals(aSection) && line.Key.Trim().Length != 0)
                    result.Add(line.Key);

            return result;
        }

        /// <summary>
        /// Return a list of section in the ini file.
        /// </summary>
        [IsTested]
        public StringCollection ReadSections() {
            StringCollection result = new StringCollection();

            foreach (IniFileLine line in this) {
                if (!result.Contains(line.Section)) { result.Add(line.Section); }
            }
            return result;
        }

        /// <summary>
        /// Returns all keys and values within the specified section in a stringarray
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        [IsTested]
        public StringCollection ReadSectionValues(string aSection) {
            StringCollection result = new StringCollection();

            foreach (IniFileLine line in this)
                if (line.Section.Equals(aSection) && !string.IsNullOrWhiteSpace(line.Value))
                    result.Add(line.Value);

            return result;
        }

        /// <summary>
        /// Returns a String value for the specified key
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aDefaultValue">Value to return if such a key does not exist</param>
        [IsTested]
        public string ReadString(string aSection, string aKey, string aDefaultValue) {
            foreach (IniFileLine line in this)
                if (line.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase) && line.Key.Equals(aKey, StringComparison.OrdinalIgnoreCase))
                    return line.Value;
            // Only a non-empty default is written back. This keeps lookups with an empty default
            // from adding blank keys.
            if (AutoWrite && !string.IsNullOrEmpty(aDefaultValue))
                WriteString(aSection, aKey, aDefaultValue);
            return aDefaultValue;
        }

        /// <summary>
        /// Reads a C Struct value for the specified key
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aValue">byte[] instance to fill from section</param>
        public byte ReadStruct(string aSection, string aKey, ref byte[] aValue) {
            // The stored hex text must have exactly two characters per element. On a length
            // mismatch the array is left unchanged and 0 is returned. For example, 3 bytes need 6
            // characters.
            string s = ReadString(aSection, aKey, "");
            int ByteSize = 2;
            if (s.Length / ByteSize != aValue.Length) {
                Debug.WriteLine(String.Format("Struct size mismatch {0} {1}", s.Length / ByteSize, aValue.Length));
                return 0;
            } else {
                for (int i = 0; i < aValue.Length; i++)
                    aValue[i] = Convert.ToByte(s.Substring(i * ByteSize, ByteSize), 16);
                return CalcCheckSum(s);
            }
        }

        /// <summary>
        /// Reads a C Struct value for the specified key.
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aValue">byte[] instance to fill from section.</param>
        public byte ReadStruct(string aSection, string aKey, ref ushort[] aValue) {
            string s = ReadString(aSection, aKey, "");
            int WordSize = 4;
            // Four hex characters per ushort. A mismatch leaves aValue unchanged and returns 0.
            if (s.Length / WordSize != aValue.Length) {
                Debug.WriteLine(String.Format("Struct size mismatch {0} {1}", s.Length / WordSize, aValue.Length));
                return 0;
            } else {
                for (int i = 0; i < aValue.Length; i++)
                    aValue[i] = Convert.ToUInt16(s.Substring(i * WordSize, WordSize), 16);
                return CalcCheckSum(s);
            }
        }

        /// <summary>
        /// Reads a C Struct value for the specified key.
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aValue">byte[] instance to fill from section</param>
        public byte ReadStruct(string aSection, string aKey, ref uint[] aValue) {
            string s = ReadString(aSection, aKey, "");
            int DWordSize = 8;
            // Eight hex characters per uint. A mismatch leaves aValue unchanged and returns 0.
            if (s.Length / DWordSize != aValue.Length) {
                Debug.WriteLine(String.Format("Struct size mismatch {0} {1}", s.Length / DWordSize, aValue.Length));
                return 0;
            } else {
                for (int i = 0; i < aValue.Length; i++)
                    aValue[i] = Convert.ToUInt32(s.Substring(i * DWordSize, DWordSize), 16);
                return CalcCheckSum(s);
            }
        }

        /// <summary>
        /// Returns a Date value for the specified key or aDefaultValue it the key does not exist
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to read in section.</param>
        /// <param name="aDefault">Value to return if such a key does not exist</param>
        [IsTested]
        public DateTime ReadTime(string aSection, string aKey, DateTime aDefault) {
            string temp = ReadString(aSection, aKey, aDefault.ToString());
            DateTime d = new DateTime();
            // Keeps only the time of day, on day zero. A missing key falls back to the default's
            // string, which usually parses, so its time of day is returned.
            if (DateTime.TryParse(temp, out d)) {
                return new DateTime(0) + d.TimeOfDay;
            }
            return aDefault;
        }

        /// <summary>
        /// Rename the file and update filename property. 
        /// </summary>
        [IsTested]
        public void Rename(string aFileName) {
            // The old file is deleted only after the new file has been written, and not when both
            // names resolve to the same path.
            string temp = FileName;
            SaveToFile(aFileName);
            // temp can be null when the file was never loaded or saved. File.Exists returns false
            // for null, so nothing is deleted in that case.
            if (File.Exists(temp) && !temp.Equals(FileName, StringComparison.OrdinalIgnoreCase)) File.Delete(temp);
        }

        /// <summary>
        /// Save the settings to the original file if the original file unchanged, otherwise save to newly loaded file
        /// </summary>
        [IsTested]
        public void SaveToFile(string aFileName) {
            // Saving under an explicit name turns a transient file into one that is stored on
            // disk.
            if (Transient && !String.IsNullOrEmpty(aFileName)) {
                Transient = false;
                Debug.WriteLine(String.Format("IniFile changed to non-transient file '{0}'", aFileName));
            }

            if (!Transient) {
                _SetFileName(aFileName);
                if (!Directory.Exists(Path.GetDirectoryName(FileName)))
                    Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                // Overwrites the file with UTF-8 without a BOM. Lines in an empty section are
                // lost, as _GetText shows.
                using (StreamWriter sw = new StreamWriter(FileName, false, IniFileEncoding)) {
                    sw.Write(Text);
                }
                fDirty = false;
            }
        }

        /// <summary>
        /// Checks if a specific section is present in the file
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        [IsTested]
        public bool SectionExists(string aSection) {
            foreach (IniFileLine line in this)
                if (line.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public void TestStatus(bool tested) {
            Console.WriteLine("[{0}]", this.ToString());
            Console.WriteLine(";Start of class test status...");
            MethodInfo[] theMembers = typeof(IniFile).GetMethods();
            for (int i = 0; i < theMembers.Length; i++) {
                MethodInfo theMember = theMembers[i];
                // Lists only methods declared on IniFile, split by whether they carry IsTested.
                if (theMember.DeclaringType.Name.Equals("IniFile", StringComparison.OrdinalIgnoreCase) && IsMemberTested(theMember) == tested) {
                    if (IsMemberTested(theMember))
                        Console.WriteLine("{0}.{1}()=tested", theMember.DeclaringType.Name, theMember.Name);
                    else
                        Console.WriteLine("{0}.{1}()=untested", theMember.DeclaringType.Name, theMember.Name);
                }
            }
            Console.WriteLine(";...End of test status");
        }

        public void UpdateFile() {
            SaveToFile(FileName);
        }

        /// <summary>
        /// Checks if a specific key exists on a section
        /// </summary>
        /// <param name="aSection">Section to read from.</param>
        /// <param name="aKey">Key to check in section if it exists.</param>
        [IsTested]
        public bool ValueExists(string aSection, string aKey) {
            foreach (IniFileLine line in this)
                if (line.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase) && line.Key.Equals(aKey, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public void Write<T>(string aSection, string aKey, T aValue, string aComment = "") {
            Type myType = typeof(T);
            switch (myType.Name) {
                case "String":
                    WriteString(aSection, aKey, (string)(object)aValue, aComment);
                break;
                case "Byte":
                case "Int16":
                case "UInt16":
                case "Int32":
                case "UInt32":
                case "Int64":
                case "UInt64":
                    WriteString(aSection, aKey, aValue.ToString(), aComment);
                break;
                case "Boolean":
                    WriteBool(aSection, aKey, (bool)(object)aValue, aComment);
                break;
                case "Double":
                    WriteDouble(aSection, aKey, (double)(object)aValue, aComment);
                break;
                case "DateTime":
                    DateTime d = (DateTime)(object)aValue;
                    if (d.Date.Ticks == d.Ticks)
                        WriteDate(aSection, aKey, (DateTime)(object)aValue, aComment);
                    else if (d.Date.Ticks == 0)
                        WriteTime(aSection, aKey, (DateTime)(object)aValue, aComment);
                    else
                        WriteDateTime(aSection, aKey, (DateTime)(object)aValue, aComment);
                break;
                case "Byte[]":
                    WriteStruct(aSection, aKey, (byte[])(object)aValue, aComment);
                break;
                case "UInt16[]":
                    WriteStruct(aSection, aKey, (ushort[])(object)aValue, aComment);
                break;
                case "UInt32[]":
                    WriteStruct(aSection, aKey, (uint[])(object)aValue, aComment);
                break;
                case "Color":
                    WriteString(aSection, aKey, ((System.Drawing.Color)(object)aValue).Name, aComment);
                break;
                default:
                    Debug.WriteLine(String.Format("Unsupported Type '{0}' for 'Write<T>'", myType.Name));
                break;
            }
        }

        /// <summary>
        /// Sets a value in the specified section.
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">Value to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteBool(string aSection, string aKey, bool aValue, string aComment = "") {
            WriteInteger(aSection, aKey, aValue ? 1 : 0, aComment);
        }

        /// <summary>
        /// Sets a value in the specified section.
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">Value to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteByte(string aSection, string aKey, byte aValue, string aComment = "") {
            WriteString(aSection, aKey, aValue.ToString(), aComment);
        }

        /// <summary>
        /// Sets a comment for the specified section and key
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteComment(string aSection, string aKey, string aComment = "") {
            if (ValueExists(aSection, aKey)) {
                WriteString(aSection, aKey, ReadString(aSection, aKey, string.Empty), aComment);
            }
        }

        /// <summary>
        /// Sets a date value in the specified section.
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">Value to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteDate(string aSection, string aKey, DateTime aValue, string aComment = "") {
            WriteString(aSection, aKey, aValue.Date.ToString(), aComment);
        }

        /// <summary>
        /// Sets a DateTime (Date and Time) value in the specified section.
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">Value to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteDateTime(string aSection, string aKey, DateTime aValue, string aComment = "") {
            WriteString(aSection, aKey, aValue.ToString(), aComment);
        }

        public void WriteDictionary<T, U>(string aSection, string aKey, Dictionary<T, U> aValue) {
            WriteDictionary<T, U>(aSection, aKey, aValue, aConvert => aConvert.ToString());
        }

        public void WriteDictionary<T, U>(string aSection, string aKey, Dictionary<T, U> aValue, Func<U, string> aConvert) {
            // This is the same layout that ReadDictionary expects. Items left over from an
            // earlier, larger dictionary are not removed, but the new count means they are not
            // read back.
            WriteInteger(aSection, string.Format("{0}.Count", aKey), aValue.Count);
            int i = 1;
            foreach (KeyValuePair<T, U> kvp in aValue) {
                WriteString(aSection, string.Format("{0}_{1:000}.Key", aKey, i), kvp.Key.ToString());
                WriteString(aSection, string.Format("{0}_{1:000}.Value", aKey, i), aConvert(kvp.Value));
                i++;
            }
        }

        /// <summary>
        /// Sets a value in the specified section.
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">Value to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteDouble(string aSection, string aKey, double aValue, string aComment = "") {
            WriteString(aSection, aKey, aValue.ToString(), aComment);
        }

        public void WriteEncryptedString(string aSection, string aKey, string aValue, SaltAndKeys aSaltAndKeys, string aComment = "") {
            using (EncryptIt enc = new EncryptIt(aSaltAndKeys)) {
                WriteString(aSection, aKey, enc.Encrypt(aValue), aComment);
            }
        }

        /// <summary>
        /// Sets a value in the specified section.
        /// </summary>
        /// <typeparam name="T">The type of the enum.</typeparam>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">Value to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteEnum<T>(string aSection, string aKey, Enum aValue, string aComment = "") {
            WriteString(aSection, aKey, aValue.ToString(), aComment);
        }

        /// <summary>
        /// Sets a value in the specified section.
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">Value to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteInteger(string aSection, string aKey, int aValue, string aComment = "") {
            WriteString(aSection, aKey, aValue.ToString(), aComment);
        }

        /// <summary>
        /// Sets a value in the specified section.
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">Value to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteInteger(string aSection, string aKey, long aValue, string aComment = "") {
            WriteString(aSection, aKey, aValue.ToString(), aComment);
        }

        public void WriteList(string aSection, string aKey, List<string> aValue, char aDelimiter) {
            string temp = string.Join(aDelimiter + " ", aValue.ToArray());
            WriteString(aSection, aKey, temp);
        }

        public void WriteList<T>(string aSection, string aKey, List<T> aValue, char aDelimiter) {
            WriteList(aSection, aKey, aValue.ConvertAll<string>(p => p.ToString()), aDelimiter);
        }

        public void WriteObject(string aSection, string aKey, object aValue, string aComment = "") {
            Type theType = aValue.GetType();
            switch (theType.Name) {
                case "String":
                    WriteString(aSection, aKey, (string)aValue, aComment);
                break;
                case "Byte":
                case "Int16":
                case "UInt16":
                case "Int32":
                case "UInt32":
                case "Int64":
                case "UInt64":
                    WriteString(aSection, aKey, aValue.ToString(), aComment);
                break;
                case "Boolean":
                    WriteBool(aSection, aKey, (bool)aValue, aComment);
                break;
                case "Double":
                    WriteDouble(aSection, aKey, (double)aValue, aComment);
                break;
                case "DateTime":
                    DateTime d = (DateTime)aValue;
                    if (d.Date.Ticks == d.Ticks)
                        WriteDate(aSection, aKey, (DateTime)aValue, aComment);
                    else if (d.Date.Ticks == 0)
                        WriteTime(aSection, aKey, (DateTime)aValue, aComment);
                    else
                        WriteDateTime(aSection, aKey, (DateTime)aValue, aComment);
                break;
                case "Byte[]":
                    WriteStruct(aSection, aKey, (byte[])aValue, aComment);
                break;
                case "UInt16[]":
                    WriteStruct(aSection, aKey, (ushort[])aValue, aComment);
                break;
                case "UInt32[]":
                    WriteStruct(aSection, aKey, (uint[])aValue, aComment);
                break;
                default:
                    Debug.WriteLine(String.Format("Unsupported Type '{0}' for 'Write<T>'", theType.Name));
                break;
            }
        }

        /// <summary>
        /// Sets a value in the specified section.
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">Value to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteString(string aSection, string aKey, string aValue, string aComment = "") {
            // Updates the first key that matches, ignoring case, in any run of the section.
            // Otherwise it inserts the key right after the last line seen for that section, so new
            // keys stay grouped with their section and do not start a second header. If the
            // section does not exist yet, the line is appended at the end.
            //store as a single line using special character
            if (aComment != null) aComment = aComment.Replace("\r", @"\r").Replace("\n", @"\n").Replace("\t", @"\t");
            int sectionStartIndex = -1;
            foreach (IniFileLine line in this) {
                if (line.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase)) {
                    // IndexOf is a linear search, so each write costs O(n²) in the number of
                    // lines.
                    sectionStartIndex = IndexOf(line);
                    if (line.Key.Equals(aKey, StringComparison.OrdinalIgnoreCase)) {
                        // Update the keys value here
                        line.Value = aValue;
                        // A null comment clears the stored comment. An empty or whitespace comment
                        // keeps the existing one, so the default "" never erases a comment.
                        if (aComment == null) {
                            line.Comment = string.Empty;
                        } else {
                            if (!string.IsNullOrWhiteSpace(aComment)) { line.Comment = aComment; }
                        }
                        // The update-in-place path sets fDirty here. Add and Insert set it for new
                        // lines.
                        fDirty = true;
                        return;
                    }
                }
            }
            if (sectionStartIndex == -1) {
                Add(new IniFileLine(aSection, aKey, aValue, aComment));
            } else {
                Insert(sectionStartIndex + 1, new IniFileLine(aSection, aKey, aValue, aComment));
            }
        }

        /// <summary>
        /// Writes a byte[] representing a C Struct value for the specified key
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">byte[] instance to read from valid memory block of bytes</param>
        /// <param name="aComment">Comment to write in section.</param>
        public byte WriteStruct(string aSection, string aKey, byte[] aValue, string aComment = "") {
            int ByteSize = 2;
            // Each byte becomes two uppercase hex digits with no separator. For example, {1, 255}
            // becomes "01FF", which ReadStruct parses back.
            string s = String.Join(string.Empty, Array.ConvertAll<byte, string>(aValue, x => x.ToString(string.Format("X{0}", ByteSize))));
            WriteString(aSection, aKey, s, aComment);
            System.Diagnostics.Debug.WriteLine(s);
            return CalcCheckSum(s);
        }

        /// <summary>
        /// Writes a ushort[] representing a C Struct value for the specified key
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">ushort[] instance to read from valid memory block of bytes</param>
        /// <param name="aComment">Comment to write in section.</param>
        public byte WriteStruct(string aSection, string aKey, ushort[] aValue, string aComment = "") {
            int WordSize = 4;
            // Each ushort becomes four hex digits, so 0x1234 is written as "1234".
            string s = String.Join(string.Empty, Array.ConvertAll<ushort, string>(aValue, x => x.ToString(string.Format("X{0}", WordSize))));
            WriteString(aSection, aKey, s, aComment);
            Debug.WriteLine(s);
            return CalcCheckSum(s);
        }

        /// <summary>
        /// Writes a uint[] representing a C Struct value for the specified key
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">uint[] instance to read from valid memory block of bytes</param>
        /// <param name="aComment">Comment to write in section.</param>
        public byte WriteStruct(string aSection, string aKey, uint[] aValue, string aComment = "") {
            int DWordSize = 8;
            // Each uint becomes eight hex digits.
            string s = String.Join(string.Empty, Array.ConvertAll<uint, string>(aValue, x => x.ToString(string.Format("X{0}", DWordSize))));
            WriteString(aSection, aKey, s, aComment);
            Debug.WriteLine(s);
            return CalcCheckSum(s);
        }

        /// <summary>
        /// Sets a value in the specified section.
        /// </summary>
        /// <param name="aSection">Section to write to.</param>
        /// <param name="aKey">Key to write in section.</param>
        /// <param name="aValue">Value to write in section.</param>
        /// <param name="aComment">Comment to write in section.</param>
        [IsTested]
        public void WriteTime(string aSection, string aKey, DateTime aValue, string aComment = "") {
            WriteString(aSection, aKey, aValue.TimeOfDay.ToString(), aComment);
        }

        /// <summary>
        /// Inserts a line at the specified index.
        /// </summary>
        /// <param name="index">The index where the value should be inserted.</param>
        /// <param name="value">The value to insert at the specified index.</param>
        [IsTested]
        internal void Insert(int index, IniFileLine value) {
            fDirty = true;
            List.Insert(index, value);
        }

        /// <summary>
        /// Sets the name of the file.
        /// </summary>
        /// <param name="IniFileName">Name of the file.</param>
        internal void _SetFileName(string IniFileName) {
            string temp;
            if (string.IsNullOrEmpty(IniFileName)) {
                temp = AppIni;
            } else {
                temp = IniFileName;
            }
            // A bare file name is placed under AppData. A path with any directory part is made
            // absolute against the current directory.
            if (temp == Path.GetFileName(temp)) {
                FileName = Path.Combine(AppData, temp);
            } else {
                FileName = Path.GetFullPath(temp);
            }
        }

        protected override void OnInsert(int index, object value) {
        }

        protected override void OnRemove(int index, object value) {
        }

        protected override void OnSet(int index, object oldValue, object newValue) {
        }

        /// <summary>
        /// Ensures that the added value is of correct type.
        /// </summary>
        /// <param name="value">The value to add to the just.</param>
        /// <exception cref="System.ArgumentException">
        /// If any other type except Line is passed into this method.
        /// </exception>
        protected override void OnValidate(object value) {
            // Checks the exact type, so subclasses of IniFileLine are rejected as well.
            if (value.GetType() != typeof(IniFileLine))
                throw new ArgumentException("value must be of type IniLine.", "value");
        }

        /// <summary>
        /// Determines whether the method has been tested
        /// </summary>
        /// <param name="member">The attribute to test.</param>
        [IsTested]
        private static bool IsMemberTested(MemberInfo member) {
            // Go through all the attributes attached to the Method.
            object[] atts = member.GetCustomAttributes(true);
            for (int x = 0; x < atts.Length; x++) {
                // Check for the IsTestedAttribute.
                object att = atts[x];
                if (att is IsTestedAttribute) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Add a line to the ini file.
        /// </summary>
        /// <param name="value">The Line to add at the end of the ini.</param>
        /// <returns>Index of newly added line</returns>
        [IsTested]
        private int Add(IniFileLine value) {
            fDirty = true;
            return List.Add(value);
        }

        /// <summary>
        /// The checksum is the two's-complement negation of the byte sum of each hex pair, so the
        /// pairs plus the checksum add up to 0 mod 256. For example, "0102" gives 1 + 2 = 3, then 3
        /// ^ 255 = 252, then 252 + 1 = 253. An odd last character is ignored.
        /// </summary>
        private byte CalcCheckSum(string aValue) {
            int ByteSize = 2;
            byte temp = 0;
            for (int i = 0; i < aValue.Length / ByteSize; i++) {
                // The byte addition wraps modulo 256.
                temp += Convert.ToByte(aValue.Substring(i * ByteSize, ByteSize), 16);
            }
            temp ^= 255;
            temp += 1;
            return temp;
        }

        /// <summary>
        /// Determines whether the specified value is already present inifile.
        /// </summary>
        /// <param name="value">The line to search for.</param>
        /// <returns>
        /// Returns <c>true</c> if the value is contained within this ini. Otherwise <c>false</c>.
        /// </returns>
        private bool Contains(IniFileLine value) {
            return List.Contains(value);
        }

        private string Fix(string number) {
            return number.Trim()
                .Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                .Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        }

        private double FixParse(string number) {
            return double.Parse(Fix(number));
        }

        private bool FixTryParse(string number, out double Result) {
            return double.TryParse(Fix(number), out Result);
        }

        /// <summary>
        /// Gets the index of the specified line in the ini
        /// </summary>
        /// <param name="value">The line to find the index of.</param>
        private int IndexOf(IniFileLine value) {
            return List.IndexOf(value);
        }

        /// <summary>
        /// Remove the specified line from the ini.
        /// </summary>
        /// <param name="value">The line to remove.</param>
        private void Remove(IniFileLine value) {
            fDirty = true;
            List.Remove(value);
        }

        /// <summary>
        /// Sorts with the default compare class
        /// </summary>
        private void Sort() {
            fDirty = true;
            IComparer tempComparer = new SectionSorter();
            InnerList.Sort(tempComparer);
        }

        /// <summary>
        /// This is the event Handling for the set
        /// method of the PropertySpec.  PropertySpec each have
        /// an optional EventHandler that can be set to handle
        /// the setting of a value and save the value to the string.
        /// the GetValue event is fired when the get value method
        /// is called.
        /// </summary>
        /// <param name="sender">Object calling this event</param>
        /// <param name="e">PropertySpecEventargs</param>
        private void _Bag_SetValue(object sender, PropertySpecEventArgs e) {
            Debug.WriteLine("["+e.Property.Category+"]");
            if (e.Value!=null) {
                Debug.WriteLine(e.Property.Name+"="+e.Value);
            } else {
                Debug.WriteLine(e.Property.Name);
            }
            // The category and name of the edited property map back to the section and key. Throws
            // when the new value is null. When AutoUpdate is on, every change is saved to disk at
            // once.
            WriteString(e.Property.Category, e.Property.Name, e.Value.ToString(), e.Property.Description);
            if (AutoUpdate) UpdateFile();
        }

        private static Guid _Md5Guid(string input) {
            // step 1, calculate MD5 hash from input 
            var md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            // The 16-byte MD5 hash maps one-to-one onto a Guid. The byte order follows the
            // Guid(byte[]) constructor.
            return new Guid(hash);
        }

        /// <summary>
        /// Gets the complete text of the inifile in a multiline string.
        /// </summary>
        /// <returns></returns>
        [IsTested]
        private string _GetText() {
            // Rebuilds the file text from the lines in list order. A new [section] header is
            // written whenever the section name changes, compared ignoring case. Split runs of one
            // section therefore produce repeated headers.
            StringWriter sw = new StringWriter();
            String section = "";
            foreach (IniFileLine line in this) {
                if (line.Section.Length == 0) { continue; }
                if (!section.Equals(line.Section, StringComparison.OrdinalIgnoreCase)) {
                    // Puts a blank line between sections, but not before the first one.
                    if (section.Length != 0) {
                        sw.WriteLine("");
                    }
                    sw.WriteLine("[{0}]", line.Section);
                    section = line.Section;
                }
                if (line.Comment.Length == 0) {
                    if (line.Key.Length == 0) {
                        if (line.Value.Length != 0) {
                            // These lines carry a leading ';', so on reload they come back as
                            // comment-only lines and not as values.
                            sw.WriteLine(";Value only Line: '{0}'", line.Value);
                        } else {
                            sw.WriteLine(";Empty Line");
                        }

                    } else {
                        // A key whose value is null or whitespace is written as "key=", or as bare
                        // "key" in a RawSections section.
                        if (!string.IsNullOrWhiteSpace(line.Value)) {
                            sw.WriteLine("{0}={1}", line.Key, line.Value);
                        } else {
                            sw.WriteLine("{0}{1}", line.Key, RawSections.Contains(line.Section) ? "" : "=");
                        }
                    }
                } else {
                    if (line.Key.Length == 0) {
                        if (line.Value.Length != 0) {
                            sw.WriteLine(";Value only Line with Comment: '{0}' ;{1}", line.Value, line.Comment);
                        } else {
                            sw.WriteLine(";{0}", line.Comment);
                        }
                    } else {
                        if (!string.IsNullOrWhiteSpace(line.Value)) {
                            sw.WriteLine("{0}={1} ;{2}",
                                line.Key,
                                line.Value.PadRight(Math.Max(CommentPadding - line.Key.Length - 2, 0)),
                                line.Comment
                            );
                        } else {
                            sw.WriteLine("{0}{1}{2};{3}", line.Key, RawSections.Contains(line.Section) ? " " : "=", " ".PadRight(Math.Max(CommentPadding - line.Key.Length - 2, 0)), line.Comment);
                        }
                    }
                }
            }
            return sw.ToString();
        }

        /// <summary>
        /// Looks for an Windows Installer product whose uninstall string contains a GUID made from
        /// the MD5 hash of "major.minor.build", and whose name and version match the executable.
        /// The install counts as public only when that product sits under the LocalSystem SID.
        /// </summary>
        private static bool _GetPublicInstall() {
            RegistryKey Guids = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData", false);
            // AppExe is a bare file name, so it is looked up in the executable's own folder.
            string ExePath = Path.Combine(AppDir, AppExe);
            using (Guids)
            if (File.Exists(ExePath)) {
                FileVersionInfo FileInfo = FileVersionInfo.GetVersionInfo(ExePath);
                Guid ApplicationGuid = _Md5Guid(String.Format("{0}.{1}.{2}", FileInfo.ProductMajorPart, FileInfo.ProductMinorPart, FileInfo.ProductBuildPart));
                string SearchGuid = "{" + String.Format("{0}", ApplicationGuid.ToString().ToUpper()) + "}";
                string ProductName = FileInfo.ProductName;
                string DisplayVersion = String.Format("{0}.{1}.{2}", FileInfo.ProductMajorPart, FileInfo.ProductMinorPart, FileInfo.ProductBuildPart);
                Debug.Print("Searching for Install Guid: {0} ({1} v{2})", SearchGuid, ProductName, DisplayVersion);
                if (Guids != null) {
                    foreach (string Guid in Guids.GetSubKeyNames()) {
                        using (RegistryKey SubKey = Guids.OpenSubKey(String.Format(@"{0}\Products", Guid), false))
                        if (SubKey != null) {
                            foreach (string Product in SubKey.GetSubKeyNames()) {
                                using (RegistryKey InstallKey = SubKey.OpenSubKey(String.Format(@"{0}\InstallProperties", Product), false))
                                if (InstallKey != null) {
                                    if (InstallKey.GetValue("DisplayName") != null && InstallKey.GetValue("UninstallString") != null) {
                                        if (InstallKey.GetValue("UninstallString").ToString().Contains(SearchGuid) && ProductName.Equals(InstallKey.GetValue("DisplayName")) && DisplayVersion.Equals(InstallKey.GetValue("DisplayVersion"))) {
                                            Debug.Print("Install Guid detected, {0}.", Guid.Equals(publicSid) ? "Public Install" : "Per User Install");
                                            return Guid.Equals(publicSid);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                Debug.Print("Install Guid not Found, Assuming Per User Install.");
            } else {
                Debug.Print("Executable not Found, Assuming Per User Install.");
            }
            return false;
        }

        /// <summary>
        /// Sets the text.
        /// </summary>
        /// <param name="value">The value.</param>
        [IsTested]
        private void _SetText(string value) {
            // Parses text into lines and replaces all current lines. A ';' anywhere starts a
            // comment unless IgnoreComment is set, so a value can never hold ';' when comments are
            // kept. Lines before the first [section] get an empty section, and _GetText skips
            // those lines, so they are lost on the next save.
            using (StringReader sr = new StringReader(value)) {
                // Clear marks the file dirty, so LoadFromFile has to reset fDirty after this runs.
                this.Clear();
                try {
                    string currentSection = "";
                    while (sr.Peek() > -1) {
                        string tempLine = sr.ReadLine().Trim();
                        string tempComment = "";
                        if (!IgnoreComment && tempLine.Contains(";")) {
                            tempComment = tempLine.Substring(tempLine.IndexOf(";") + 1).Trim();
                            tempLine = tempLine.Substring(0, tempLine.IndexOf(";")).Trim();
                        }

                        // A line that is only a comment is kept as a line with an empty key and
                        // value under the current section. That way it survives a round trip
                        // through _GetText.
                        if (tempLine.Length == 0 & tempComment.Length != 0) {
                            Add(new IniFileLine(currentSection, "", "", tempComment));
                        } else if (tempLine.StartsWith("[") & tempLine.EndsWith("]")) {
                            currentSection = tempLine.Substring(1, tempLine.Length - 2);
                        } else if (tempLine.Contains("=")) {
                            // The split is at the first '=', so "a=b=c" gives key "a" and value
                            // "b=c".
                            string tempKey = tempLine.Substring(0, tempLine.IndexOf("="));
                            string tempValue = tempLine.Substring(tempLine.IndexOf("=") + 1);
                            // This tests the whole input text, not the single line. Since the
                            // input is not blank here, the branch below is the one that runs.
                            if (String.IsNullOrWhiteSpace(value)) {
                                Add(new IniFileLine(currentSection, tempKey, null, tempComment));
                            } else {
                                Add(new IniFileLine(currentSection, tempKey, tempValue, tempComment));
                            }
                        } else if (tempLine.Length != 0) {
                            // A line without '=' is kept as a key with a null value, as used by
                            // RawSections. _GetText then writes the key with no '=' when its
                            // section is listed in RawSections.
                            Add(new IniFileLine(currentSection, tempLine, null, tempComment));
                        }

                    }
                } catch (Exception e) {
                    throw new Exception("Error parsing String", e);
                }
            }
        }

        #endregion
    }
}
