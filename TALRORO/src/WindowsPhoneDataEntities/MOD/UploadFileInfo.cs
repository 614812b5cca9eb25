/*
 * Describes a file being uploaded: its name, path, an open content Stream, the byte offset and
 * sizes, timestamps and descriptive text. Members are plain fields and properties with no
 * notification or checks. CopyTo moves the metadata into another instance and leaves that
 * instance's stream and compression flag as they were.
 */
using System;
using System.IO;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class UploadFileInfo
    {
        private string fileName;
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }


        private string filePath;
        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        /// <summary>
        /// Holds a reference only; nothing here opens, seeks or disposes the stream, so the caller
        /// that sets it owns it.
        /// </summary>
        private Stream fileStreamReader;
        public Stream FileStreamReader
        {
            get { return fileStreamReader; }
            set { fileStreamReader = value; }
        }

        public bool FileContentCompressed { get; set; }

        private long offset;
        /// <summary>
        /// Set independently of Filesize; no code here keeps Offset within the file's length.
        /// </summary>
        public long Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        private long filesize;
        public long Filesize
        {
            get { return filesize; }
            set { filesize = value; }
        }

        private DateTime createTime;
        public DateTime CreateTime
        {
            get { return createTime; }
            set { createTime = value; }
        }

        private DateTime modifyTime;
        public DateTime ModifyTime
        {
            get { return modifyTime; }
            set { modifyTime = value; }
        }
        private DateTime previousModifyTime;
        public DateTime PreviousModifyTime
        {
            get { return previousModifyTime; }
            set { previousModifyTime = value; }
        }

        private string fileCaption;
        public string FileCaption
        {
            get { return fileCaption; }
            set { fileCaption = value; }
        }

        private string fileDescription;
        public string FileDescription
        {
            get { return fileDescription; }
            set { fileDescription = value; }
        }

        private string magicCode;
        public string MagicCode
        {
            get { return magicCode; }
            set { magicCode = value; }
        }

        public long UncompressedContentLength { get; set; }

        /// <summary>
        /// Copies name, path, sizes, offset, times, caption, description, MagicCode and
        /// UncompressedContentLength onto the target; FileStreamReader and FileContentCompressed
        /// are not copied. A null target throws NullReferenceException on the first assignment.
        /// </summary>
        public void CopyTo(UploadFileInfo newUploadInfo)
        {
            newUploadInfo.CreateTime = this.CreateTime;
            newUploadInfo.FileCaption = this.FileCaption;
            newUploadInfo.FileDescription = this.FileDescription;
            newUploadInfo.FileName = FileName;
            newUploadInfo.FilePath = FilePath;
            newUploadInfo.Filesize = Filesize;
            newUploadInfo.MagicCode = MagicCode;
            newUploadInfo.Offset = Offset;
            newUploadInfo.PreviousModifyTime = PreviousModifyTime;
            newUploadInfo.ModifyTime = ModifyTime;
            newUploadInfo.MagicCode = magicCode;

            newUploadInfo.UncompressedContentLength = UncompressedContentLength;
        }
    }
}
