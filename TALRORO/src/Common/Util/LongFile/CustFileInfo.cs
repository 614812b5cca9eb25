using System;
using System.IO;

namespace TALRORO.Common.Util.LongFile
{
    /// <summary>
    /// What the cache code needs to know of a file: its full path (Name), size, times and whether it exists.
    /// </summary>
    public class CustFileInfo
    {
        public CustFileInfo(bool exists, string name, long size, DateTime lastModifyTime, DateTime creationTime, FileAttributes attributes)
        {
            Exists = exists;
            Name = name;
            Size = size;
            LastModifyTime = lastModifyTime;
            CreationTime = creationTime;
            Attributes = attributes;
        }

        public bool Exists { get; private set; }

        /// <summary>The full path of the file.</summary>
        public string Name { get; private set; }

        public long Size { get; private set; }

        public DateTime LastModifyTime { get; private set; }

        public DateTime CreationTime { get; private set; }

        public FileAttributes Attributes { get; private set; }
    }
}
