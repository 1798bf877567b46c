/*
 * Holds a file's name, size and last write time in UTC.
 */
using System;

namespace DotnetSshDeploy
{
    class FileEntry
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
    }
}
