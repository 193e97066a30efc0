using System;

namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// One file found by the directory enumerator: its name, full path and last write times.
    /// </summary>
    public class FileData
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
    }
}
