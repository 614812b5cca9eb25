using System;
using System.Collections.Generic;

namespace SEShared
{
    /// <summary>
    /// One item of a context menu as a handler builds it: a separator, a submenu (with Children)
    /// or a leaf command. BitmapHandle is an HBITMAP owned by the handler.
    /// </summary>
    public class NativeMenuItem
    {
        public NativeMenuItem()
        {
            Enabled = true;
            CommandIndex = -1;
            Children = new List<NativeMenuItem>();
        }

        public string Text { get; set; }

        public bool Enabled { get; set; }

        public IntPtr BitmapHandle { get; set; }

        public bool IsSeparator { get; set; }

        public List<NativeMenuItem> Children { get; private set; }

        /// <summary>
        /// The command offset (from idCmdFirst) that NativeContextMenuBase gives a leaf, -1 otherwise.
        /// </summary>
        public int CommandIndex { get; internal set; }

        public bool IsLeaf
        {
            get { return !IsSeparator && Children.Count == 0; }
        }
    }
}
