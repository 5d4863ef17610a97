namespace Swiss {

    /// <summary>
    /// The kinds of IniFile that are not one-to-one with a file on disk.
    /// </summary>
    public enum IniFileType {
        /// <summary>
        /// Kept in memory only, changes are not saved to disk.
        /// </summary>
        Transient,
        /// <summary>
        /// A demo file.
        /// </summary>
        Demo
    }
}
