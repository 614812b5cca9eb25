// Part of the Explorer stand-in (not product code): the data object Explorer hands to
// IShellExtInit.Initialize, offering the selection as CF_HDROP (a DROPFILES block in an HGLOBAL).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ExplorerHost
{
    internal class HDropDataObject : IDataObject
    {
        private const short CF_HDROP = 15;
        private readonly List<string> paths;

        public HDropDataObject(IEnumerable<string> paths)
        {
            this.paths = new List<string>(paths);
        }

        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            if (format.cfFormat != CF_HDROP || (format.tymed & TYMED.TYMED_HGLOBAL) == 0)
            {
                throw new COMException("DV_E_FORMATETC", unchecked((int)0x80040064));
            }
            // DROPFILES { DWORD pFiles; POINT pt; BOOL fNC; BOOL fWide; } then wide strings, "\0\0" at the end.
            byte[] names = Encoding.Unicode.GetBytes(string.Join("\0", paths) + "\0\0");
            IntPtr block = Marshal.AllocHGlobal(20 + names.Length);
            Marshal.Copy(new byte[20], 0, block, 20);
            Marshal.WriteInt32(block, 0, 20);
            Marshal.WriteInt32(block, 16, 1);
            Marshal.Copy(names, 0, IntPtr.Add(block, 20), names.Length);
            medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = block, pUnkForRelease = null };
        }

        public int QueryGetData(ref FORMATETC format)
        {
            return format.cfFormat == CF_HDROP ? 0 : unchecked((int)0x80040064);
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) { throw new NotImplementedException(); }
        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut) { formatOut = formatIn; return unchecked((int)0x80004001); }
        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) { throw new NotImplementedException(); }
        /// <summary>
        /// Explorer's own data object lists its formats here; this stub throws
        /// NotImplementedException, so a handler that enumerates formats instead of asking GetData
        /// for CF_HDROP gets an exception.
        /// </summary>
        public IEnumFORMATETC EnumFormatEtc(DATADIR direction) { throw new NotImplementedException(); }
        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection) { connection = 0; return unchecked((int)0x80004001); }
        public void DUnadvise(int connection) { throw new NotImplementedException(); }
        public int EnumDAdvise(out IEnumSTATDATA enumAdvise) { enumAdvise = null; return unchecked((int)0x80004001); }
    }
}
