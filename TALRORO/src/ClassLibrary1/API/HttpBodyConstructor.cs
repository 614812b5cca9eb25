/*
 * Builds the pieces of a multipart/form-data POST body for file uploads, or returns plain form
 * text when no files are sent. A caller writes GetFilePostHeader's form fields first. Then, for
 * each file, it writes GetFilePostFileItem, the file's bytes and GetLineEnd, and it finishes with
 * GetFilePostFooter. GetPostLength adds up exactly that sequence to give the request length. Every
 * part opens with the same boundary held in tag. GetFilePostHeader resets and refills totalSize
 * and may write Filesize back into the caller's UploadFileInfo objects, and GetPostLength caches
 * its first result.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.Text;

namespace ClassLibrary1.API
{
    /// <summary>
    /// 构造http连接请求的post 内容主体
    /// </summary>
    public class HttpBodyConstructor
    {
        /// <summary>
        /// Multipart boundary. Each part opens with twoHyphens plus this value and the footer
        /// closes the body with it, so every piece built here must use the same value.
        /// </summary>
        private String tag = "gL6Ij5KM7gL6gL6ae0Ef1cH2Ij5KM7";

        private String twoHyphens = "--";
        private String lineEnd = "\r\n";

        List<UploadFileInfo> files;

        private long totalSize;
        private string postData;
        /// <summary>
        /// Null until GetPostLength first runs. After that the stored length is returned and never
        /// cleared, so later changes to files, postData or the file streams are not reflected in
        /// it.
        /// </summary>
        private long? contentLength = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="_files">文件列表</param>
        /// <param name="_postData">不包含文件对象的form数据</param>
        public HttpBodyConstructor(List<UploadFileInfo> _files, String _postData)
        {
            this.files = _files;
            this.postData = _postData;
        }


        /// <summary>
        /// 构造表单各项参数（包含文件参数项）
        /// </summary>
        public byte[] GetFilePostHeader()
        {

            StringBuilder sbParams = new StringBuilder();
            // Reset because GetPostLength calls this method again; without the reset, file sizes
            // would be added a second time.
            this.totalSize = 0;

            // Appends one text field. For example, key numFiles with value 2 gives --boundary
            // CRLF, Content-Disposition: form-data; name="numFiles" CRLF, an empty line, then 2
            // CRLF.
            Action<string, string> setPostValueFunc = (key, value) =>
            {
                sbParams.Append(this.twoHyphens + this.tag + this.lineEnd);
                sbParams.Append(
                    "Content-Disposition: form-data; name=\"" + key + "\"" + this.lineEnd);
                sbParams.Append(this.lineEnd);
                sbParams.Append(value);
                sbParams.Append(this.lineEnd);
            };

            // Per-file fields carry the file's position as a suffix, so the first file sends
            // fileName0, fileDescr0 and so on. numFiles tells the receiver how many indexes to
            // read.
            setPostValueFunc("numFiles", files.Count.ToString());
            int i = 0;
            foreach (UploadFileInfo file in files)
            {

                setPostValueFunc("fileName" + i, file.FileName ?? "");
                /* 密匙校验暂不使用 */
                setPostValueFunc("magicCode" + i, "");

                setPostValueFunc("fileDescr" + i, file.FileDescription);
                setPostValueFunc("fileCaption" + i, file.FileCaption);

                setPostValueFunc("createTime" + i, StringUtil.DateToUTCStringFull(file.CreateTime));
                setPostValueFunc("modifyTime" + i,  StringUtil.DateToUTCStringFull( file.ModifyTime));
                // A size of zero or less is replaced by the stream's Length and written back into
                // the caller's object, so both the fileSize field and TotalUploadSize use the
                // stream length.
                if(file.Filesize<=0)
                {
                    file.Filesize = file.FileStreamReader.Length;
                  
                }
                setPostValueFunc("fileSize" + i, file.Filesize.ToString() ?? "");

                // DateTime.MinValue marks an unset previous time, so the field is left out rather
                // than sent.
                if (file.PreviousModifyTime != DateTime.MinValue)
                {
                    setPostValueFunc("previousModifyTime" + i, StringUtil.DateToUTCStringFull(file.PreviousModifyTime));
                }
                i++;

                //累计总大小
                this.totalSize += file.Filesize;
            }

            // No closing boundary is added here; GetFilePostFooter supplies it after the file
            // parts.
            return Encoding.UTF8.GetBytes(sbParams.ToString());

        }


        /// <summary>
        /// 构造post提交数据相应的参数体
        /// </summary>
        public byte[] GetFilePostFileItem(String filename)
        {
            var sbFile = new StringBuilder();

            sbFile.Append(this.twoHyphens + this.tag + this.lineEnd);
            // Part header for the raw file bytes under the field name Filedata. The two line ends
            // leave the blank line after which the bytes follow directly.
            sbFile.Append("Content-Disposition: form-data; name=\"Filedata\"; filename=\"" + filename + "\"" + this.lineEnd);
            sbFile.Append("Content-Type: application/octet-stream" + this.lineEnd + this.lineEnd);

            return Encoding.UTF8.GetBytes(sbFile.ToString());
        }


        /// <summary>
        /// CRLF that goes after each file's bytes, before the next boundary or the footer.
        /// </summary>
        public byte[] GetLineEnd()
        {
            return Encoding.UTF8.GetBytes(lineEnd);
        }


        public byte[] GetFilePostFooter()
        {
            // Closing boundary. The trailing two hyphens end the multipart body, so this piece is
            // the boundary length plus six bytes.
            return Encoding.UTF8.GetBytes(this.twoHyphens + this.tag + this.twoHyphens + this.lineEnd);
        }



        /// <summary>
        /// 文件总大小（字节数）
        /// </summary>
        public long TotalUploadSize
        {
            // Zero until GetFilePostHeader has run, since only that method fills totalSize.
            get
            {
                return this.totalSize;
            }
        }

        /// <summary>
        /// 获得本次提交文件信息列表
        /// </summary>
        public List<UploadFileInfo> UploadFiles
        {
            get { return this.files; }
        }


        /// <summary>
        /// 获取文本内容（提交的可能是文件或者文本）
        /// </summary>
        public byte[] GetFormPostData()
        {
            // Null on empty, which is the case for a file upload rather than a text post.
            if (string.IsNullOrEmpty(this.postData))
            { return null; };


            return System.Text.Encoding.UTF8.GetBytes(this.postData);
        }

        /// <summary>
        /// 获取http connection post出的数据长度
        /// </summary>
        public long GetPostLength()
        {
            //获取当前连接的内容是字符数据还是文件数据？
            if (string.IsNullOrEmpty(this.postData) && this.files == null)
            {
                // Neither text nor a file list means an empty body.
                return 0;
            }

            //如果提交的是纯字符数据，那么可以直接获得
            //如果是文件，还需要计算前后部分是否有额外的数据，如果有一起计算

            if (this.contentLength != null && this.contentLength != null)
            {
                return (long)this.contentLength;
            }


            long retLength = 0;
            //只有纯文本数据
            if (!string.IsNullOrEmpty(this.postData))
            {
                // Counts UTF-8 bytes, not characters, so a non-ASCII character such as é adds 2.
                byte[] plainPostData = System.Text.Encoding.UTF8.GetBytes(this.postData);
                retLength = plainPostData.Length;
            }
            else
            {
                // Rebuilding the header gives its exact byte count. As side effects it also
                // refreshes totalSize and fills in any missing Filesize.
                byte[] fileHeader = this.GetFilePostHeader();
                retLength += fileHeader.Length;
                // For each file, adds the same three pieces a writer sends: the part header, the
                // stream's length and one CRLF.
                foreach (var fileinfo in files)
                {
                    try
                    {
                        String fileName = fileinfo.FileName;
                        byte[] fileNameData = this.GetFilePostFileItem(fileName);
                        retLength += fileNameData.Length;
                        retLength += fileinfo.FileStreamReader.Length;
                        //Line End
                        byte[] lineEndsData = Encoding.UTF8.GetBytes(lineEnd);
                        retLength += lineEndsData.Length;
                    }
                    catch (Exception ex)
                    {
                        // Logs the failure, for example a stream whose Length cannot be read, and
                        // then rethrows so the caller still sees it.
                        TALRORO.Common.Util.LogUtil.LogError(ex);
                        TALRORO.Common.Util.LogUtil.LogError(ex.Message + " " + ex.StackTrace);
                        throw;
                    }


                }

                byte[] fileFooter = this.GetFilePostFooter();
                retLength += fileFooter.Length;
            }

            this.contentLength = retLength;

            return retLength;
        }



    }
}
