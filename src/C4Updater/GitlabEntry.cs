namespace C4Updater
{
    /// <summary>
    /// The newest firmware on the update list: its version, and the name and path (URL) of its zip.
    /// </summary>
    class GitlabEntry
    {
        public ulong version;
        public string name;
        public string path;
    }
}
