/*
 * Gives cloud file and folder names 8.3-style short names for WebDAV listings, and turns short
 * names in incoming request paths back into long names. Both directions share one process-wide
 * ShortName83ByPathConverter whose mappings are keyed by a parent-path scope. Listing code calls
 * NeedShortenFiles to decide, then ShortenObjItemList or ShortenObjItem. These first try a RowId
 * name (a prefix, '~' and the record's RowId in base 36), which TryDecodeRowIdShortName can read
 * back without any stored mapping; otherwise they ask the converter for a name in the cloud-parent
 * scope. RestoreShortPathWebDav, RestoreShortPath, RestoreShortNameByParentPath and
 * TryRestoreAndRegister83Format read the converter back and only resolve names known in the scope
 * they query. ClearPathMapping, ClearFileMapping and SyncPathMapping prune that shared state, and
 * the supportDos83ShortName setting gates listing shortening and WebDAV restoring.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using ShortName83;
using System;
using System.Collections.Generic;
using System.Text;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Windows 8.3 短文件名路径转换工具类
    /// 
    /// 架构说明：
    /// - WebDAV 文件列表输出 8.3 短文件名（手机端不支持长文件名）
    /// - PROPFIND 等操作通过 ShortenObjItem / ShortenObjItemByFullPath / ShortenObjItemList 输出 8.3 格式
    /// - GET/PUT/DELETE/MOVE/COPY/HEAD 请求通过 RestoreShortPathWebDav 将 8.3 短名还原为长文件名
    /// - 内存缓存持有 ShortName83ByPathConverter，按父路径隔离映射关系
    /// </summary>
    public static class ShortNamePathUtil
    {
        /// <summary>
        /// Limit on base-36 RowId digits, and also the budget shared by prefix and digits: the
        /// prefix gets 7 minus the digit count, so with the '~' the stem never exceeds 8
        /// characters. The largest RowId that fits is 36^7 - 1 = 78,364,164,095.
        /// </summary>
        private const int RowIdShortNameMaxDigits = 7;
        /// <summary>
        /// Long names of at most this length, extension included, are returned unchanged by
        /// EncodeRowIdShortName. TryDecodeRowIdShortName rejects any stem longer than this.
        /// </summary>
        private const int RowIdShortNameBaseMaxChars = 8;
        private const int MaxWebDavPathLength = 262;
        /// <summary>
        /// RestoreShortPathWebDav returns WebDAV paths of this length or shorter untouched; only
        /// longer paths get their last segment restored.
        /// </summary>
        private const int SkipWebDavPathLength = 200;
        /// <summary>
        /// Digit table for ToBase36UpperCase, indexed by digit value, so 28 maps to 'S' and 27 to
        /// 'R'.
        /// </summary>
        private const string Base36Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// ObjType values compared in this class. A folder can get a RowId name but never a
        /// converter short name, and only file items enter SyncPathMapping's name set.
        /// </summary>
        private const int FolderObjType = 0;
        private const int FileObjType = 1;

        /// <summary>
        /// A single converter shared by every caller in the process; all scope-keyed mappings
        /// written and read by the methods below live in this one instance.
        /// </summary>
        private static readonly ShortName83ByPathConverter _shortNameConverter = new ShortName83ByPathConverter();

        /// <summary>
        /// 需要整体识别的复合扩展名
        /// </summary>
        private static readonly HashSet<string> CompositeDoubleExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".tar.gz", ".tar.bz2", ".tar.bz", ".tar.xz", ".tar.zst", ".tar.zstd", ".tar.lz", ".tar.lzma", ".tar.br", ".cpio.gz"
        };

        /// <summary>
        /// Exposes the same converter instance, so outside code sees and changes the same mappings
        /// these methods use.
        /// </summary>
        public static ShortName83ByPathConverter ShortNameConverter
        {
            get
            {
                return _shortNameConverter;
            }
        }
        #region 私有方法

        /// <summary>
        /// 规范化分隔符为反斜杠
        /// </summary>
        private static string NormalizeSep(string path)
        {
            // Null or empty is handed back as is, so callers can pass the result straight on
            // without their own checks.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            // UNC 路径不替换
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                // Only a path already starting with two backslashes is kept as is; a path
                // beginning with "//" does not match here and becomes "\\" after the replace.
                return path;
            }
            // For example, "/docs/a.txt" becomes "\docs\a.txt".
            return path.Replace('/', '\\');
        }

        /// <summary>
        /// 纯字符串路径拼接，不查任何数据库，适用于未注册短名的路径。
        /// 风险：如果 name 是 8.3 短名但未注册为长文件名，则结果路径可能找不到对应文件。
        /// </summary>
        private static string CombineShortPath(string parent, string name)
        {
            // Either side empty yields the other side unchanged, so a relative scope of "" joined
            // with "a" gives just "a".
            if (string.IsNullOrEmpty(parent))
            {
                return name;
            }
            if (string.IsNullOrEmpty(name))
            {
                return parent;
            }

            // 规范化
            parent = NormalizeSep(parent);
            name = NormalizeSep(name);

            // 拼接
            if (parent.EndsWith("\\", StringComparison.Ordinal))
            {
                // Parent "\" joined with "a" gives "\a" rather than "\\a", which keeps
                // RestoreShortPath's growing scope from turning into a UNC prefix.
                return parent + name;
            }
            else
            {
                return parent + "\\" + name;
            }
        }

        #region RowId 短名编解码

        /// <summary>
        /// Builds the RowId short name: up to 7-n allowed stem characters, '~', the n base-36
        /// digits of rowId, then the first three extension characters upper-cased. Example: rowId
        /// 1000 is "RS" (27*36+28), leaving a 5-character prefix, so "Quarterly Report.docx"
        /// becomes "Quart~RS.DOC". Returns null for a rowId of zero or less, or one that needs more
        /// than 7 digits.
        /// </summary>
        public static string EncodeRowIdShortName(long rowId, string longFileName)
        {
            // The length test counts the extension: "a.txt" (5 characters) is kept as is, case
            // included. A 9-character name is encoded even when its stem alone is short.
            if (!string.IsNullOrEmpty(longFileName) && longFileName.Length <= RowIdShortNameBaseMaxChars)
            {
                return longFileName;
            }

            // The encoded form needs a positive RowId; a short name without one comes back null,
            // and callers then fall back to other naming.
            if (rowId <= 0)
            {
                return null;
            }

            string base36;
            base36 = ToBase36UpperCase(rowId);
            // More than 7 digits means rowId is at least 36^7, which could not fit the 8-character
            // stem.
            if (string.IsNullOrEmpty(base36) || base36.Length > RowIdShortNameMaxDigits)
            {
                return null;
            }

            int prefixLength;
            // Prefix budget is 7 minus the digits used: "RS" leaves 5 characters, a 7-digit RowId
            // leaves none.
            prefixLength = RowIdShortNameMaxDigits - base36.Length;

            string prefix;
            prefix = GetRowIdShortNamePrefix(longFileName, prefixLength);
            // A name whose first character is not allowed, such as a leading space, gets an empty
            // prefix. So rowId 1000 with " meeting notes.pdf" yields "~RS.PDF".
            return prefix + "~" + base36 + GetRowIdShortNameExtension(longFileName);
        }

        /// <summary>
        /// Parses a name of the EncodeRowIdShortName shape and returns the base-36 number after the
        /// last '~' in the stem; any mismatch returns false with rowId left at 0. The test is
        /// purely structural, so a name like "AB~12" decodes to 1*36+2 = 38 whether or not the
        /// encoder produced it.
        /// </summary>
        public static bool TryDecodeRowIdShortName(string fileName, out long rowId)
        {
            rowId = 0;
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            string baseName;
            baseName = fileName;
            int extDot;
            extDot = fileName.LastIndexOf('.');
            // extDot must be above zero, so a leading dot as in ".hidden" stays part of the stem
            // instead of being read as an extension.
            if (extDot > 0)
            {
                string ext;
                ext = fileName.Substring(extDot + 1);
                // Encoded extensions are 1 to 3 characters, so a trailing dot or a four-letter
                // extension such as ".docx" rules the name out.
                if (ext.Length == 0 || ext.Length > 3 || ext.IndexOf('.') >= 0)
                {
                    return false;
                }
                baseName = fileName.Substring(0, extDot);
            }

            int tilde;
            // The last '~' is used, so in "A~B~1C" only "1C" is read as digits.
            tilde = baseName.LastIndexOf('~');
            if (tilde < 0)
            {
                return false;
            }

            // Names starting with '~', which is what the encoder emits when the prefix is empty,
            // face two more tests on the extension that FileSystemUtil.GetFileExtension reports.
            // The name is rejected if that extension is longer than 4 characters or contains a
            // lowercase letter after a dot.
            if (fileName.StartsWith("~"))
            {
                string secondaryExt;
                secondaryExt = TALRORO.Common.Util.FileSystemUtil.GetFileExtension(fileName);

                if (!string.IsNullOrEmpty(secondaryExt) && secondaryExt.Length > 4)
                {
                    return false;
                }

                // \p{Ll} is any Unicode lowercase letter, so "~RS.pdf" is rejected here while
                // "~RS.PDF" goes on.
                if (System.Text.RegularExpressions.Regex.IsMatch(secondaryExt, @"\.\w*\p{Ll}\w*$"))
                {
                    return false;
                }
            }

            string suffix;
            suffix = baseName.Substring(tilde + 1);
            // Between 1 and 7 digits, matching what EncodeRowIdShortName can produce.
            if (suffix.Length < 1 || suffix.Length > RowIdShortNameMaxDigits)
            {
                return false;
            }
            // The stem length includes the prefix and the '~', matching the encoder's 8-character
            // cap; "Quart~RS" is exactly 8.
            if (baseName.Length > RowIdShortNameBaseMaxChars)
            {
                return false;
            }

            long value;
            value = 0;
            for (int i = 0; i < suffix.Length; i++)
            {
                int digit;
                // Digits are read without regard to case, so "quart~rs.doc" still decodes to 1000.
                digit = Base36Digit(suffix[i]);
                if (digit < 0)
                {
                    return false;
                }
                // With at most 7 digits the value stays below 36^7, so this multiply cannot
                // overflow a long.
                value = value * 36 + digit;
            }

            // All-zero digits such as "~0" give 0 and are rejected, since the encoder never emits
            // a RowId of zero or less.
            if (value <= 0)
            {
                return false;
            }

            rowId = value;
            return true;
        }

        /// <summary>
        /// 判断文件名是否为 RowId 短名格式（prefix~RowId.EXT）。
        /// 至少包含一个 '~'，后面紧跟 1~7 位 36 进制 RowId，主干最多 8 个字符，扩展名最多 3 位。
        /// </summary>
        public static bool IsRowIdShortName(string fileName)
        {
            long rowId;
            return TryDecodeRowIdShortName(fileName, out rowId);
        }

        /// <summary>
        /// 判断传入的短名是否与 ObjItemBase 按 RowId 编码出的短名匹配（忽略大小写）。
        /// </summary>
        public static bool MatchesRowIdShortName(string fileName, ObjItemBase item)
        {
            // Re-encodes instead of decoding, so prefix and extension must match too, ignoring
            // case. "Quart~RS.DOC" matches item 1000 named "Quarterly Report.docx", but
            // "Other~RS.DOC" does not.
            if (item == null || item.RowId <= 0)
            {
                return false;
            }

            string expected;
            expected = EncodeRowIdShortName(item.RowId, item.ObjName);
            return expected != null && string.Equals(expected, fileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 取长文件名主干开头的前缀：只取允许的前缀字符，遇到不允许的字符、扩展名的点或达到最大长度即停止。
        /// </summary>
        private static string GetRowIdShortNamePrefix(string longFileName, int maxPrefixLength)
        {
            if (maxPrefixLength <= 0 || string.IsNullOrEmpty(longFileName))
            {
                return string.Empty;
            }

            int extensionDot;
            extensionDot = longFileName.LastIndexOf('.');
            int nameEnd;
            // The stem ends at the last dot, so the prefix never reaches into the extension; a
            // name whose only dot is its first character uses its full length.
            nameEnd = extensionDot > 0 ? extensionDot : longFileName.Length;

            int prefixLength;
            prefixLength = 0;
            // Scanning stops at the first disallowed character. With a budget of 5, "ab cd.txt"
            // gives "ab" because a space is not allowed.
            while (prefixLength < nameEnd && prefixLength < maxPrefixLength && IsRowIdShortNamePrefixChar(longFileName[prefixLength]))
            {
                prefixLength++;
            }

            return longFileName.Substring(0, prefixLength);
        }

        /// <summary>
        /// 判断字符是否为 RowId 短名前缀字符集，是则为 ASCII 字母、数字以及安全的 ASCII 符号字符串
        /// </summary>
        private static bool IsRowIdShortNamePrefixChar(char c)
        {
            // Only ASCII letters and digits pass here, so non-ASCII letters end the prefix. '.',
            // '~' and space are absent from the list below, so an encoded stem has exactly one
            // '~', the one before the digits.
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
            {
                return true;
            }

            switch (c)
            {
                case '!':
                case '#':
                case '$':
                case '%':
                case '&':
                case '\'':
                case '(':
                case ')':
                case '-':
                case '@':
                case '^':
                case '_':
                case '`':
                case '{':
                case '}':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 将正整数转换为大写 36 进制字符串
        /// long 的最大值 (2^63-1) 最多需要 13 位 36 进制字符
        /// </summary>
        private static string ToBase36UpperCase(long value)
        {
            // Non-positive input gives null, which EncodeRowIdShortName treats as failure.
            if (value <= 0)
            {
                return null;
            }

            char[] buffer;
            // 36^13 exceeds 2^63, so 13 slots hold any positive long; digits are written from the
            // end backwards.
            buffer = new char[13];
            int position;
            position = buffer.Length;
            while (value > 0)
            {
                position--;
                // value % 36
                buffer[position] = Base36Chars[(int)(value % 36)];
                value /= 36;
            }

            // For 1000: 1000 % 36 = 28 gives 'S', 1000 / 36 = 27 gives 'R', then 27 / 36 = 0 ends
            // the loop, so the slice from the last written slot is "RS".
            return new string(buffer, position, buffer.Length - position);
        }

        /// <summary>
        /// 将 36 进制字符（不区分大小写）转换为数值，非法字符返回 -1
        /// </summary>
        private static int Base36Digit(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            // Upper and lower case letters give the same value, so 'S' and 's' both read as 28.
            if (c >= 'A' && c <= 'Z')
            {
                return c - 'A' + 10;
            }
            if (c >= 'a' && c <= 'z')
            {
                return c - 'a' + 10;
            }
            return -1;
        }

        /// <summary>
        /// 获得大写扩展名（带点，最多 3 位），无扩展名时返回空串
        /// </summary>
        private static string GetRowIdShortNameExtension(string longFileName)
        {
            if (string.IsNullOrEmpty(longFileName))
            {
                return "";
            }

            int dot;
            dot = longFileName.LastIndexOf('.');
            // dot <= 0 covers both no dot and a leading dot such as ".profile"; both get no
            // extension.
            if (dot <= 0)
            {
                return "";
            }

            string ext;
            ext = longFileName.Substring(dot + 1);
            if (ext.Length == 0)
            {
                return "";
            }
            if (ext.Length > 3)
            {
                // Truncated to three characters, then upper-cased: ".docx" gives ".DOC". Only the
                // text after the last dot counts, so "x.tar.gz" gives ".GZ".
                ext = ext.Substring(0, 3);
            }

            return "." + ext.ToUpperInvariant();
        }

        /// <summary>
        /// 获取 RowId 短名作为备用名；如果同父目录下已有真实子项同名则返回 null
        /// </summary>
        public static string GetRowIdAlternateName(ObjItemBase item, HashSet<string> siblingNames)
        {
            // Uses the same encoding and collision rule as the RowId branch of ShortenObjItem, but
            // leaves the item untouched and only returns the name. Whether the sibling test
            // ignores case depends on the comparer of the set passed in.
            if (item == null || item.RowId <= 0)
            {
                return null;
            }

            string alternateName;
            alternateName = EncodeRowIdShortName(item.RowId, item.ObjName);
            if (alternateName == null)
            {
                return null;
            }
            if (siblingNames != null && siblingNames.Contains(alternateName))
            {
                return null;
            }
            return alternateName;
        }

        #endregion

        /// <summary>
        /// 将 WebDAV 文件列表中的文件/文件夹名转换为 8.3 短名。
        /// </summary>
        public static T ShortenObjItem<T>(T item, string webDavParentPath) where T : ObjItemBase
        {
            // Forwards with a null cloud scope; the full overload returns an item unchanged when
            // that scope is missing.
            return ShortenObjItem(item, webDavParentPath, null);
        }

        /// <summary>
        /// 将 WebDAV 文件列表中的文件/文件夹名转换为 8.3 短名（带 cloudParentPath作用域隔离）
        /// </summary>
        public static T ShortenObjItem<T>(T item, string webDavParentPath, string cloudParentPath) where T : ObjItemBase
        {
            // A null sibling set means the RowId name is used without any collision check.
            return ShortenObjItem(item, webDavParentPath, cloudParentPath, null);
        }

        /// <summary>
        /// 将 WebDAV 文件列表中的文件/文件夹名转换为 8.3 短名（带 cloudParentPath作用域 + siblingNames同父路径实际目录名集合）。
        /// siblingNames 用于 RowId 短名的冲突检测：如果同一父目录下已有真实子项与该 RowId 短名完全相同，则不生成 RowId 短名，
        /// 避免出现两个完全相同的短名。此时文件会退化到基础 8.3 短名逻辑，文件夹保持原名。
        /// </summary>
        public static T ShortenObjItem<T>(T item, string webDavParentPath, string cloudParentPath, HashSet<string> siblingNames) where T : ObjItemBase
        {
            // 空检查
            if (item == null || string.IsNullOrEmpty(item.ObjPath))
            {
                // The item is changed in place, and the same instance is returned on every path,
                // early exits and caught exceptions included.
                return item;
            }

            // 入参检查：父路径必须提供（用于构建新路径）
            if (string.IsNullOrEmpty(webDavParentPath))
            {
                return item;
            }

            string objName;
            objName = item.ObjName;

            // cloudParentPath用于 8.3 格式转换作用域 key
            if (string.IsNullOrEmpty(objName))
            {
                return item;
            }
            // The cloud parent is the converter's scope key; without it nothing is renamed.
            if (string.IsNullOrEmpty(cloudParentPath))
            {
                return item;
            }

            try
            {
                string cloudParent;
                cloudParent = cloudParentPath;

                string shortName;
                shortName = null;

                // The RowId name is tried first. Its RowId can be read back from the name alone by
                // TryDecodeRowIdShortName.
                if (item.RowId > 0)
                {
                    shortName = EncodeRowIdShortName(item.RowId, objName);
                    // 冲突检测：同一 cloudParent 下已有真实子项与该 RowId 短名完全相同。
                    // 此时退化到基础短名逻辑。
                    if (shortName != null && siblingNames != null && siblingNames.Contains(shortName))
                    {
                        LogUtil.LogInfo($"[ShortNamePathUtil] - ShortenObjItem: skip rowid short name '{shortName}' for '{objName}', a real sibling has the same name");
                        shortName = null;
                    }
                }
                if (shortName == null)
                {
                    // Folders only ever get a RowId name; if there is none or it collides with a
                    // sibling, they keep their long name.
                    if (item.ObjType == FolderObjType)
                    {
                        return item;
                    }
                    // Files fall back to the converter's name in the cloud-parent scope. A restore
                    // must query this same scope string to get objName back.
                    shortName = _shortNameConverter.ConvertToShortName(cloudParent, objName);
                }

                // 只有名称真的变了才更新 ObjPath
                if (!string.Equals(shortName, objName, StringComparison.Ordinal))
                {
                    string normalizedParent;
                    normalizedParent = NormalizeSep(webDavParentPath);
                    // ObjName and ObjPath are both rewritten. ObjPath takes the backslash form
                    // from NormalizeSep, so parent "/docs" gives "\docs\Quart~RS.DOC".
                    item.ObjName = shortName;
                    // 明确拼接短名，避免 Combine 因长短名映射异常返回原状
                    item.ObjPath = CombineShortPath(normalizedParent, shortName);
                    LogUtil.LogInfo($"[ShortNamePathUtil] - ShortenObjItem: scope={cloudParent}, {webDavParentPath}|{objName} -> {item.ObjPath} (rowid={item.RowId})");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and the item is returned as it stands at that
                // moment.
                LogUtil.LogError($"[ShortNamePathUtil] - ShortenObjItem error: {webDavParentPath}|{objName}, {ex.Message}");
            }

            return item;
        }

        /// <summary>
        /// 根据完整 WebDAV 长路径将文件/文件夹名转为 8.3 短名路径
        /// </summary>
        public static T ShortenObjItemByFullPath<T>(T objItem, string webDavFullPath) where T : ObjItemBase
        {
            // 空检查
            if (objItem == null || string.IsNullOrEmpty(objItem.ObjPath))
            {
                // Unlike ShortenObjItem, this passes the whole normalized path to the one-argument
                // ConvertToShortName instead of a separate scope and name, and never tries a RowId
                // name.
                return objItem;
            }

            // 文件夹跳过
            if (objItem.ObjType == FolderObjType)
            {
                // Folders are always returned unchanged here.
                return objItem;
            }

            // 入参检查
            if (string.IsNullOrEmpty(webDavFullPath))
            {
                return objItem;
            }

            string fileName;
            fileName = objItem.ObjName;
            if (string.IsNullOrEmpty(fileName))
            {
                return objItem;
            }

            // 分离父路径和文件名
            string parentPath;
            string nameOnly;
            int lastSlash;
            lastSlash = webDavFullPath.LastIndexOf('/');
            // Splits on '/' only: "/a/b/Long.txt" gives parent "/a/b", "/Long.txt" gives "/", and
            // a path with no '/' gives an empty parent.
            if (lastSlash >= 0)
            {
                parentPath = lastSlash == 0 ? "/" : webDavFullPath.Substring(0, lastSlash);
                nameOnly = webDavFullPath.Substring(lastSlash + 1);
            }
            else
            {
                parentPath = string.Empty;
                nameOnly = webDavFullPath;
            }

            // 规范化路径用于短名转换
            string normalizedPath;
            normalizedPath = NormalizeSep(webDavFullPath);

            string shortName;
            shortName = _shortNameConverter.ConvertToShortName(normalizedPath);

            // 只有名称真的变了才更新 ObjPath
            if (!string.Equals(shortName, fileName, StringComparison.Ordinal))
            {
                // The new ObjPath uses forward slashes: parent "/a/b" gives "/a/b/" plus the short
                // name. An empty parent also yields a leading "/", because only "/" is
                // special-cased.
                objItem.ObjName = shortName;

                // 构建完整短路径
                if (parentPath == "/")
                {
                    objItem.ObjPath = "/" + shortName;
                }
                else
                {
                    objItem.ObjPath = parentPath + "/" + shortName;
                }

                LogUtil.LogInfo($"[ShortNamePathUtil] - ShortenObjItemByFullPath: {webDavFullPath}|{fileName} -> {objItem.ObjPath}");
            }

            return objItem;
        }

        /// <summary>
        /// 将完整路径的最后一段转换为 8.3 短名
        /// 用于 MKCOL/PUT/COPY 等不返回目标项的目标路径
        /// </summary>
        public static string ConvertPathToShortName(string webDavFullPath)
        {
            // Returns the converter's result for the whole path, not a rebuilt path. The segment
            // after the last '/' is only used to decide whether the change is logged.
            if (string.IsNullOrEmpty(webDavFullPath))
            {
                return webDavFullPath;
            }

            string normalizedPath;
            normalizedPath = NormalizeSep(webDavFullPath);

            string shortName;
            shortName = _shortNameConverter.ConvertToShortName(normalizedPath);

            string fileName;
            int lastSlash;
            lastSlash = webDavFullPath.LastIndexOf('/');
            fileName = lastSlash >= 0 ? webDavFullPath.Substring(lastSlash + 1) : webDavFullPath;

            if (!string.Equals(shortName, fileName, StringComparison.Ordinal))
            {
                LogUtil.LogInfo("[ShortNamePathUtil] - ConvertPathToShortName: " + webDavFullPath + " -> " + shortName);
            }

            return shortName;
        }

        #endregion

        #region 文件列表短名化工具

        /// <summary>
        /// 纯计算函数：判断是否需要使用短名（不修改任何缓存状态）
        /// 使用 260 - 10 作为安全阈值
        /// </summary>
        public static bool NeedShortenFiles<T>(string webDavParentPath, List<T> items) where T : ObjItemBase
        {
            // The setting is checked first, so while it is off no listing is reported as needing
            // short names.
            if (!SupportDOS83FileName())
            {
                return false;
            }
            if (items == null || items.Count == 0)
            {
                return false;
            }
            if (string.IsNullOrEmpty(webDavParentPath))
            {
                return false;
            }

            // Returns on the first item that is too long; items with no name are skipped.
            foreach (T item in items)
            {
                string fileName;
                fileName = item.ObjName;
                if (string.IsNullOrEmpty(fileName))
                {
                    continue;
                }

                int fullItemLength;
                if (webDavParentPath == "/")
                {
                    fullItemLength = 1 + fileName.Length;
                }
                else
                {
                    fullItemLength = webDavParentPath.Length + 1 + fileName.Length;
                }

                // True once parent, '/' and name reach 249 characters. Parent "/docs" (5) with a
                // 243-character name gives 5+1+243+2 = 251 > 250. Under root the parent counts as
                // just its one slash.
                if (fullItemLength + 2 > 250)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 将 WebDAV 文件列表中的文件/文件夹名转换为 8.3 短名（无 cloudParentPath）
        /// </summary>
        public static void ShortenObjItemList<T>(List<T> items, string webDavParentPath) where T : ObjItemBase
        {
            // Forwards with a null cloud scope, so each item reaches ShortenObjItem without a
            // scope and is returned as it was.
            ShortenObjItemList(items, webDavParentPath, null);
        }

        /// <summary>
        /// 将 WebDAV 文件列表中的文件/文件夹名转换为 8.3 短名（带 cloudParentPath作用域隔离 + 同父批量冲突检测）
        /// </summary>
        public static void ShortenObjItemList<T>(List<T> items, string webDavParentPath, string cloudParentPath) where T : ObjItemBase
        {
            if (items == null || items.Count == 0)
            {
                return;
            }
            if (string.IsNullOrEmpty(webDavParentPath))
            {
                return;
            }

            // 先把同父列表里的所有真实子项名称收集为 sibling 集合（忽略大小写），用于 RowId 短名冲突检测。
            // 这样避免 b/Text~1.TXT 这样的 RowId 短名与 b 目录下真实文件 "Text~1.TXT" 发生字面等价问题，
            // 从而导致客户端无法区分或 PUT 错误覆盖。
            HashSet<string> siblingNames;
            // Names are collected before any renaming, so every item is checked against the
            // listing's original names rather than names changed earlier in this loop.
            siblingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (T item in items)
            {
                if (item == null || string.IsNullOrEmpty(item.ObjName))
                {
                    continue;
                }
                // Null or unnamed items stay out of the set; ShortenObjItem still receives them
                // and returns them as they are.
                siblingNames.Add(item.ObjName);
            }

            for (int i = 0; i < items.Count; i++)
            {
                // Each item has its own try, so one failure is logged with its index and the
                // remaining items are still processed.
                try
                {
                    ShortenObjItem(items[i], webDavParentPath, cloudParentPath, siblingNames);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError($"[ShortNamePathUtil] - ShortenObjItemList error at index {i}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 将 WebDAV 路径中的 8.3 短名逐段还原为长文件名
        /// 支持绝对路径和相对路径，结果使用反斜杠分隔
        /// </summary>
        public static string RestoreShortPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // 规范化分隔符为反斜杠
            path = NormalizeSep(path);

            bool isUncPath;
            // Checked after normalizing, so both "\\srv\share" and "//srv/share" take the UNC
            // branch.
            isUncPath = path.StartsWith(@"\\", StringComparison.Ordinal);

            // 去掉前导分隔符分为要处理的核心部分和保留的前缀
            string corePath;
            string prefix;
            if (isUncPath)
            {
                prefix = @"\\";
                corePath = path.Substring(2);
            }
            else if (path.StartsWith(@"\", StringComparison.Ordinal))
            {
                prefix = @"\";
                corePath = path.Substring(1);
            }
            else
            {
                prefix = "";
                corePath = path;
            }

            if (string.IsNullOrEmpty(corePath))
            {
                // A bare "\" or "\\" has nothing to restore and comes back in normalized form.
                return path;
            }

            // 拆分核心路径
            string[] segments;
            // Empty entries are dropped, so "\a\\b" is restored as "\a\b".
            segments = corePath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return path;
            }

            // 作用域：当前已还原的拼接路径，检索内存映射，不查数据库
            string scopePath;
            // The scope grows with restored names. For "/a/B~1/C~2.TXT" the segments are looked up
            // under "\", then "\a", then "\a" plus the restored B~1, so each short name is
            // resolved in its parent's long path.
            scopePath = prefix;

            StringBuilder restored;
            restored = new StringBuilder(prefix);
            for (int i = 0; i < segments.Length; i++)
            {
                string shortSeg;
                shortSeg = segments[i];

                string restoredSeg;
                // Whatever the converter returns is appended as is and becomes part of the scope
                // for the next segment.
                restoredSeg = _shortNameConverter.RestoreLongName(scopePath, shortSeg);

                if (i > 0)
                {
                    restored.Append(@"\");
                }

                restored.Append(restoredSeg);
                scopePath = CombineShortPath(scopePath, restoredSeg);
            }

            // The result always uses backslashes and keeps the leading prefix, so "/a/b" comes
            // back as "\a\b" even when no segment has a mapping.
            return restored.ToString();
        }

        /// <summary>
        /// 根据内存 8.3 映射关系还原短名。
        /// 此方法仅适合当前端主动传递的短名恢复，不查数据库构建映射关系。
        /// </summary>
        public static string RestoreShortNameByParentPath(string webDavParentPath, string shortName)
        {
            return RestoreShortNameByParentPath(webDavParentPath, shortName, null);
        }

        /// <summary>
        /// 根据内存 8.3 映射关系还原短名（带 cloudParentPath作用域隔离）
        /// 此方法仅适合当前端主动传递的短名恢复，不查数据库构建映射关系。
        /// </summary>
        public static string RestoreShortNameByParentPath(string webDavParentPath, string shortName, string cloudParentPath)
        {
            if (string.IsNullOrEmpty(shortName))
            {
                return shortName;
            }
            if (string.IsNullOrEmpty(webDavParentPath))
            {
                return shortName;
            }

            string scopePath;
            // A given cloud parent wins; otherwise the WebDAV parent is normalized to backslashes,
            // the same key form used by ClearPathMapping and ClearFileMapping.
            scopePath = string.IsNullOrEmpty(cloudParentPath) ? NormalizeSep(webDavParentPath) : cloudParentPath;
            return _shortNameConverter.RestoreLongName(scopePath, shortName);
        }

        /// <summary>
        /// 逐级还原路径中所有 8.3 格式的段，并自动注册内存映射
        /// </summary>
        public static void TryRestoreAndRegister83Format(string webDavPath)
        {
            // Walks the path segment by segment, looking each one up under its already-restored
            // parent. An 8.3-looking name not found there is searched in all scopes and, if found,
            // registered under this parent. Nothing is returned; the only effects are converter
            // registrations and log lines.
            if (string.IsNullOrEmpty(webDavPath))
            {
                return;
            }

            bool isAbsolute;
            isAbsolute = webDavPath.StartsWith("/", StringComparison.Ordinal);
            string[] segments;
            // Splits on '/' only, so a path using backslashes arrives as a single segment.
            segments = webDavPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return;
            }

            string parent;
            // parent keeps forward slashes and is extended with the restored names as the loop
            // goes.
            parent = isAbsolute ? "/" : "";

            for (int i = 0; i < segments.Length; i++)
            {
                string seg;
                seg = segments[i];

                string restored;
                // The two-argument lookup turns parent into backslash form. For a relative path
                // the first lookup gets an empty parent and so returns seg unchanged.
                restored = RestoreShortNameByParentPath(parent, seg);

                // 8.3 短文件名检测：如果文件名匹配 7ABC~1.TXT 等模式且无法逆转，
                // 在全局缓存中搜索对应长名
                if (string.Equals(restored, seg, StringComparison.OrdinalIgnoreCase))
                {
                    bool matched;
                    // Only names with decimal digits after the '~' qualify; base-36 RowId names
                    // like "Quart~RS.DOC" fail here and pass through as they are.
                    matched = IsCustom83Format(seg);
                    if (matched)
                    {
                        LogUtil.LogInfo($"[ShortNamePathUtil] - [8.3 Check] 8.3 format detected: seg='{seg}', parent='{parent}'");

                        // 跨所有作用域搜索这个 8.3 短名，找对应的长名
                        string longName;
                        longName = _shortNameConverter.RestoreFromAllScopes(seg);

                        bool foundInAllScopes;
                        // An unchanged result, ignoring case, means no scope knew the name.
                        foundInAllScopes = !string.Equals(longName, seg, StringComparison.OrdinalIgnoreCase);

                        if (foundInAllScopes)
                        {
                            // 成功逆转！
                            LogUtil.LogInfo($"[ShortNamePathUtil] - [8.3 Check] Global restore SUCCESS: '{seg}' -> '{longName}' (parent: {parent})");

                            // 注册当前父路径下的映射，保证后续操作无需再沿跨作用域搜索
                            bool registered;
                            // Registered under parent exactly as built in this loop, with forward
                            // slashes; the result is only logged and does not change the flow.
                            registered = _shortNameConverter.RegisterLongName(parent, longName, seg);
                            LogUtil.LogInfo($"[ShortNamePathUtil] - [8.3 Check] Auto-register: '{seg}' -> '{longName}' in '{parent}' result={registered}");

                            restored = longName;
                        }
                        else
                        {
                            LogUtil.LogInfo("[ShortNamePathUtil] - [8.3 Check] Global search FAILED for '" + seg + "' - mapping not yet registered in any scope");
                        }
                    }
                }

                // "/" plus "a" gives "/a", and "/a" plus "b" gives "/a/b". A relative start of ""
                // also gives "/a" after the first segment, so later segments are looked up under a
                // leading slash.
                if (parent.EndsWith("/", StringComparison.Ordinal))
                {
                    parent += restored;
                }
                else
                {
                    parent = parent + "/" + restored;
                }
            }
        }

        #endregion

        #region WebDAV 层8.3 短名还原（供 WebDavSession 使用）
        /// <summary>
        /// WebDAV 管理器 8.3 短名还原
        /// 仅还原路径最后一段，作用域取自云端路径的父路径
        /// </summary>
        public static string RestoreShortPathWebDav(string webDavFullPath, string cloudFullPath)
        {
            // Only the last segment is restored, looked up under the parent of cloudFullPath;
            // everything before it is kept from webDavFullPath. No match, an ineligible path or
            // any exception returns the input.
            if (string.IsNullOrEmpty(webDavFullPath))
            {
                return webDavFullPath;
            }

            if (string.IsNullOrEmpty(cloudFullPath))
            {
                return webDavFullPath;
            }

            try
            {
                // Paths of 200 characters or fewer are returned before the setting is even read.
                if (webDavFullPath.Length <= SkipWebDavPathLength)
                {
                    return webDavFullPath;
                }

                if (!SupportDOS83FileName())
                {
                    return webDavFullPath;
                }

                string thisName;
                thisName = Utility.GetThisName(webDavFullPath);
                if (string.IsNullOrEmpty(thisName))
                {
                    return webDavFullPath;
                }

                string parentPath;
                // The scope comes from the cloud path's parent, as Utility.GetParentPathNormalized
                // gives it, not from the WebDAV path.
                parentPath = Utility.GetParentPathNormalized(cloudFullPath);

                string restored;
                restored = _shortNameConverter.RestoreLongName(parentPath, thisName);
                // Equal ignoring case means no mapping in that scope, so the path is returned
                // unchanged.
                if (string.Equals(restored, thisName, StringComparison.OrdinalIgnoreCase))
                {
                    return webDavFullPath;
                }

                int lastSlash;
                // Either separator counts. If "A~1.TXT" maps to "Annual report.txt", then
                // "/x/y/A~1.TXT" becomes "/x/y/Annual report.txt", keeping the original
                // separators.
                lastSlash = webDavFullPath.LastIndexOfAny(new[] { '/', '\\' });

                string newPath;
                if (lastSlash >= 0)
                {
                    newPath = webDavFullPath.Substring(0, lastSlash + 1) + restored;
                }
                else
                {
                    newPath = restored;
                }

                LogUtil.LogInfo($"[ShortNamePathUtil] - RestoreShortPathWebDav: scope={parentPath}, '{webDavFullPath}' -> '{newPath}'");
                return newPath;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[ShortNamePathUtil] - RestoreShortPathWebDav error: '" + webDavFullPath + "', " + ex.Message);
                return webDavFullPath;
            }
        }

        /// <summary>
        /// 判断是否为 8.3 短名格式
        /// 基础 8.3：AAAAAA~1.TXT，复合扩展名：AAAAAA~2.TAR.GZ。
        /// 序列 8.3 格式也视为短名：AAAAAA~123.TXT
        ///
        /// 算法：去掉扩展名（已知的复合扩展名整体去掉），再按主干中最后一个 '~' 分割，
        /// 后缀为纯数字且主干不超过 8 个字符，即视为合法 8.3 格式。
        /// </summary>
        public static bool IsCustom83Format(string fileName)
        {
            // Only decimal suffixes count, so RowId names with letters after the '~' are not
            // recognized here. "REPORT~1.TXT" is recognized: its stem "REPORT~1" has 8 characters.
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    return false;
                }

                /* 智能后缀扩展名提取：
                 * 默认情况下取 LastIndexOf('.')，但如果文件名有一个 composite double extension，
                 * 则整体去除 compound extension。
                 */
                string baseName;
                string ext;
                int lastDot;
                lastDot = fileName.LastIndexOf('.');
                if (lastDot == 0)
                {
                    // 以点开头的文件名，例如 ".PDF"，主干为空
                    baseName = string.Empty;
                    ext = fileName.Length > 1 ? fileName.Substring(1) : string.Empty;
                }
                else if (lastDot <= 0)
                {
                    // 没有 dot，比如 "123"
                    baseName = fileName;
                    ext = string.Empty;
                }
                else
                {
                    // 尝试识别 compound double extension。
                    int prevDot;
                    // Looks for a dot before the last one. "ARCHIV~2.TAR.GZ" has dots at 8 and 12,
                    // giving the 7-character candidate ".TAR.GZ"; it is in the set, so the stem is
                    // "ARCHIV~2" and the name qualifies.
                    prevDot = fileName.LastIndexOf('.', lastDot - 1);
                    if (prevDot >= 0)
                    {
                        int compoundLen;
                        compoundLen = fileName.Length - prevDot;
                        // compoundLen 至少 6，最大 12，以容纳 .tar.bz2（8）等值
                        if (compoundLen >= 6 && compoundLen <= 12 && lastDot - prevDot > 1)
                        {
                            string candidateDouble;
                            candidateDouble = fileName.Substring(prevDot, compoundLen);
                            // The set ignores case, so ".TAR.GZ" matches ".tar.gz". An unlisted
                            // pair like ".BAK.GZ" leaves ".BAK" in the stem, and "ARCHIV~2.BAK"
                            // then fails the 8-character test.
                            if (CompositeDoubleExtensions.Contains(candidateDouble))
                            {
                                baseName = fileName.Substring(0, prevDot);
                                ext = fileName.Substring(prevDot + 1);
                            }
                            else
                            {
                                baseName = fileName.Substring(0, lastDot);
                                ext = fileName.Substring(lastDot + 1);
                            }
                        }
                        else
                        {
                            baseName = fileName.Substring(0, lastDot);
                            ext = fileName.Substring(lastDot + 1);
                        }
                    }
                    else
                    {
                        baseName = fileName.Substring(0, lastDot);
                        ext = fileName.Substring(lastDot + 1);
                    }
                }

                // Names such as ".PDF" end here with an empty stem.
                if (string.IsNullOrEmpty(baseName))
                {
                    return false;
                }

                int tildeIndex;
                tildeIndex = baseName.LastIndexOf('~');
                if (tildeIndex < 0)
                {
                    return false;
                }

                string digitsPart;
                digitsPart = baseName.Substring(tildeIndex + 1);

                if (digitsPart.Length == 0)
                {
                    return false;
                }

                foreach (char c in digitsPart)
                {
                    // Any non-digit after the last '~' fails, as in "AB~1X.TXT".
                    if (!IsAsciiDigit(c))
                    {
                        return false;
                    }
                }

                // Length is checked last, on the stem without its extension; "LONGNAME~1.TXT" has
                // a 10-character stem and fails.
                if (baseName.Length > 8)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // An exception is logged and treated as no match.
                LogUtil.LogError("[ShortNamePathUtil] - IsCustom83Format error for '" + fileName + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Limited to '0' through '9'; char.IsDigit would also accept other Unicode decimal digits.
        /// </summary>
        private static bool IsAsciiDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        /// <summary>
        /// 清除指定父路径下的短名映射
        /// 删除、重命名等操作后需要调用，
        /// 否则客户端本地缓存的短名会继续指向已不存在的旧文件名，后续 PUT 会命中旧映射导致异常
        /// </summary>
        public static void ClearPathMapping(string webDavParentPath)
        {
            // The key is normalized to backslashes, so "/docs" and "\docs" clear the same scope.
            if (string.IsNullOrEmpty(webDavParentPath))
            {
                return;
            }

            string normalizedPath;
            normalizedPath = NormalizeSep(webDavParentPath);

            _shortNameConverter.ClearMapping(normalizedPath);
        }

        /// <summary>
        /// Removes one name from the backslash-normalized scope and returns the converter's answer.
        /// Returns false without calling the converter when either argument is empty.
        /// </summary>
        public static bool ClearFileMapping(string webDavParentPath, string fileName)
        {
            if (string.IsNullOrEmpty(webDavParentPath))
            {
                return false;
            }
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            string normalizedPath;
            normalizedPath = NormalizeSep(webDavParentPath);

            return _shortNameConverter.RemoveMapping(normalizedPath, fileName);
        }

        /// <summary>
        /// 返回列表后同步删除内存中已不存在的子项映射
        /// 用户删除/重命名文件后再访问父目录时，
        /// 内存缓存中的旧映射不会被清除，可能导致后续 PUT 请求 404。
        /// 同步时以当前文件名集合为基准，删除不在当前集合中的映射。
        /// </summary>
        public static void SyncPathMapping<T>(string webDavParentPath, List<T> items) where T : ObjItemBase
        {
            if (string.IsNullOrEmpty(webDavParentPath))
            {
                return;
            }
            if (items == null)
            {
                return;
            }

            // 构建当前文件名集合，用于比较。忽略大小写因为 8.3 短名大小写不重要。
            HashSet<string> existingNames;
            // The names are compared ignoring case. An empty items list still syncs with an empty
            // set; only a null list skips the call.
            existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string normalizedPath;

            foreach (T item in items)
            {
                // Only file items are added, so folder names never reach the set passed to
                // SyncMappings.
                if (item.ObjType == FileObjType)
                {
                    existingNames.Add(item.ObjName);
                }
            }

            normalizedPath = NormalizeSep(webDavParentPath);

            // 从内存映射中删除不在当前集合中的短名映射
            _shortNameConverter.SyncMappings(normalizedPath, existingNames);
        }

        public static bool SupportDOS83FileName()
        {
            string enabled;
            // Read on every call from the supportDos83ShortName setting, defaulting to "false".
            // Only "true", in any letter case, enables 8.3 handling; every other value disables
            // it.
            enabled = TALRORO.Common.Util.DictUtil.GetValueWithDefault("supportDos83ShortName", "false");
            if (!string.IsNullOrEmpty(enabled) && string.Compare(enabled, "true", true) == 0)
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
