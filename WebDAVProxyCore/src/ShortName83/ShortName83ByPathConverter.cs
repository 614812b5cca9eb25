namespace ShortName83;
/// <summary>
/// ShortName83 is a utility class for converting
/// long file names to 8.3 format for compatibility purposes.
/// </summary>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TALRORO.Common.Util;

/// <summary>
/// Converts long file names into their 8.3 short file name representation
/// and can restore the original long file names from the short names.
/// </summary>
/// <remarks>
/// Usage:
/// <code>
/// var converter = new ShortName83ByPathConverter();
/// string shortName = converter.ConvertToShortName("C:\\MyProgramFiles", "MyVeryImportantSource Code.cs"); => returns "MYVERY~1.CS"
/// string fileName = converter.RestoreLongName("C:\\MyProgramFiles", "MYVERY~1.CS"); => returns "MyVeryImportantSource Code.cs"
/// </code>
/// </remarks>
public class ShortName83ByPathConverter
{
    /// <summary>
    /// Maximum length of the name part in an 8.3 filename (excluding extension).
    /// </summary>
    private const int MaxNameLength = 8;

    /// <summary>
    /// Base length used when truncating long names before collision markers are appended,
    /// e.g. "DIST-L~1.JAR".
    /// </summary>
    private const int TruncatedNameBaseLength = 6;

    /// <summary>
    /// Characters that are considered invalid in an 8.3 short file name as well as for
    /// the extension part for safety. These will be removed when generating the short name.
    /// </summary>
    // Invalid character lookup table, using pre-computed bool[256] array for faster query.
    private static readonly bool[] InvalidCharLookup = InitInvalidCharLookup();

    /// <summary>
    /// Composite double extensions that should be preserved as a whole instead of
    /// being split at the last dot. These are common compressed archive variants,
    /// e.g. "data.tar.gz".
    /// </summary>
    private static readonly HashSet<string> CompositeDoubleExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".tar.gz",
        ".tar.bz2",
        ".tar.bz",
        ".tar.xz",
        ".tar.zst",
        ".tar.zstd",
        ".tar.lz",
        ".tar.lzma",
        ".tar.br",
        ".cpio.gz"
    };

    /// <summary>
    /// Converts the file name in <paramref name="fullPath"/> into its 8.3 short file name.
    /// Mapping is scoped per containing folder.
    /// </summary>
    /// <remarks>
    /// The following are removed from the name when generating the short name:
    /// 1. spaces
    /// 2. = ,  "  [  ]  :  ;  |  *  ?  +  <  >  /  \
    /// 3. dots in the name part => "MyDriveRoom." becomes "MYDRIVER~1"
    /// </remarks>
    public string ConvertToShortName(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
            throw new ArgumentException("Path cannot be null or whitespace.", nameof(fullPath));

        var fileName = ExtractFileName(fullPath);
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentException("File name is empty in the path.", nameof(fullPath));

        var scopeKey = ExtractParentPathKey(fullPath);
        return ConvertInternal(scopeKey, fileName);
    }

    /// <summary>
    /// Converts a long file name that resides under <paramref name="parentPath"/>
    /// into its corresponding 8.3 short file name. Mapping is maintained per
    /// <paramref name="parentPath"/> folder.
    /// Input: Converts a long file name that resides under the long name parent path.
    /// Output: 8.3 short file name.
    /// </summary>
    public string ConvertToShortName(string parentPath, string longFileName)
    {
        if (parentPath == null) throw new ArgumentNullException(nameof(parentPath));
        if (string.IsNullOrWhiteSpace(longFileName))
            throw new ArgumentException("File name cannot be null or whitespace.", nameof(longFileName));

        var fileName = ExtractFileName(longFileName);
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentException("Invalid file name.", nameof(longFileName));

        var scopeKey = NormalizePathKey(string.IsNullOrWhiteSpace(parentPath) ? string.Empty : parentPath);
        return ConvertInternal(scopeKey, fileName);
    }

    /// <summary>
    /// Converts a short file name (8.3 format) back to its original long file name.
    /// Returns the original name if no mapping exists.
    /// </summary>
    public string RestoreLongName(string fullShortPath)
    {
        if (string.IsNullOrWhiteSpace(fullShortPath))
            throw new ArgumentException("Path cannot be null or whitespace.", nameof(fullShortPath));

        var fileName = ExtractFileName(fullShortPath);
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentException("Short file name is empty.", nameof(fullShortPath));

        var scopeKey = ExtractParentPathKey(fullShortPath);
        return RestoreInternal(scopeKey, fileName);
    }

    /// <summary>
    /// Restores the long file name corresponding to a short file name under the specified parent path.
    /// If there is no mapping, the original short name is returned.
    /// </summary>
    public string RestoreLongName(string parentPath, string shortName)
    {
        if (parentPath == null) throw new ArgumentNullException(nameof(parentPath));
        if (string.IsNullOrWhiteSpace(shortName))
            throw new ArgumentException("Short file name cannot be null or whitespace.", nameof(shortName));

        var fileName = ExtractFileName(shortName);
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentException("Invalid short file name.", nameof(shortName));

        var scopeKey = NormalizePathKey(string.IsNullOrWhiteSpace(parentPath) ? string.Empty : parentPath);
        return RestoreInternal(scopeKey, fileName);
    }

    /// <summary>
    /// Restores the long file name by searching across all known path scopes.
    /// Returns the match found in the registered folders; if no match exists, or the
    /// same short name maps to different long names, returns the original short name unchanged.
    /// Useful where the parent folder is not available.
    /// </summary>
    public string RestoreFromAllScopes(string shortName)
    {
        if (string.IsNullOrWhiteSpace(shortName)) return shortName;

        var fileName = ExtractFileName(shortName);
        if (string.IsNullOrEmpty(fileName)) return shortName;

        lock (_lockObj)
        {
            string? firstMatch = null;
            var isConflict = false;
            var scopeCount = _byPath.Count;
            var matchCount = 0;

            LogUtil.LogInfo($"RestoreFromAllScopes: searching for '{fileName}' in {scopeCount} scopes");

            foreach (var kvp in _byPath)
            {
                if (kvp.Value.ShortToLong.TryGetValue(fileName, out var longName))
                {
                    matchCount++;
                    LogUtil.LogInfo($"RestoreFromAllScopes: found '{fileName}' -> '{longName}' in scope '{kvp.Key}'");

                    if (firstMatch == null)
                    {
                        firstMatch = longName;
                    }
                    else if (!string.Equals(firstMatch, longName, StringComparison.OrdinalIgnoreCase))
                    {
                        isConflict = true;
                        LogUtil.LogInfo($"RestoreFromAllScopes: CONFLICT - same short name maps to different long names");
                        break;
                    }
                }
            }

            LogUtil.LogInfo($"RestoreFromAllScopes: search complete - matches={matchCount}, conflict={isConflict}");

            if (firstMatch == null || isConflict)
            {
                return shortName;
            }
            return firstMatch;
        }
    }

    /// <summary>
    /// Tries to convert a full path, or just a file name, into its corresponding 8.3 short file name.
    /// Returns false on invalid input instead of throwing.
    /// </summary>
    public bool TryConvertToShortName(string fullPath, out string shortName)
    {
        try
        {
            shortName = ConvertToShortName(fullPath);
            return true;
        }
        catch (ArgumentException)
        {
            shortName = null!;
            return false;
        }
    }

    /// <summary>
    /// Tries to convert a long file name under the given parent path into its corresponding 8.3 short file name.
    /// Returns false on invalid input instead of throwing.
    /// </summary>
    public bool TryConvertToShortName(string parentPath, string longFileName, out string shortName)
    {
        try
        {
            shortName = ConvertToShortName(parentPath, longFileName);
            return true;
        }
        catch (ArgumentException)
        {
            shortName = null!;
            return false;
        }
    }

    /// <summary>
    /// Tries to restore the original long file name from a full short file path.
    /// Returns false on invalid input instead of throwing.
    /// </summary>
    public bool TryRestoreLongName(string fullShortPath, out string longName)
    {
        try
        {
            longName = RestoreLongName(fullShortPath);
            return true;
        }
        catch (ArgumentException)
        {
            longName = null!;
            return false;
        }
    }

    /// <summary>
    /// Tries to restore the original long file name for a short file name under the given parent path.
    /// Returns false on invalid input instead of throwing.
    /// </summary>
    public bool TryRestoreLongName(string parentPath, string shortName, out string longName)
    {
        try
        {
            longName = RestoreLongName(parentPath, shortName);
            return true;
        }
        catch (ArgumentException)
        {
            longName = null!;
            return false;
        }
    }

    /// <summary>
    /// Registers an explicitly provided 8.3 short name for a long file name
    /// derived from a full path. This is used when the server or the
    /// caller already decided a specific short name (for example,
    /// "LONGFI~5.TXT") and wants the mapping cache to honor it.
    /// </summary>
    public bool RegisterExplicitShortName(string fullLongPath, string explicitShortName)
    {
        if (string.IsNullOrWhiteSpace(fullLongPath))
            throw new ArgumentException("Path cannot be null or whitespace.", nameof(fullLongPath));
        if (string.IsNullOrWhiteSpace(explicitShortName))
            throw new ArgumentException("Explicit short name cannot be null or whitespace.", nameof(explicitShortName));

        var fileName = ExtractFileName(fullLongPath);
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentException("File name is empty in the path.", nameof(fullLongPath));

        var scopeKey = ExtractParentPathKey(fullLongPath);
        return RegisterInternal(scopeKey, fileName, explicitShortName);
    }

    /// <summary>
    /// Registers an explicitly provided 8.3 short name for a long file name
    /// under a specific parent path scope.
    /// </summary>
    public bool RegisterExplicitShortName(string parentPath, string longFileName, string explicitShortName)
    {
        if (parentPath == null) throw new ArgumentNullException(nameof(parentPath));
        if (string.IsNullOrWhiteSpace(longFileName))
            throw new ArgumentException("File name cannot be null or whitespace.", nameof(longFileName));
        if (string.IsNullOrWhiteSpace(explicitShortName))
            throw new ArgumentException("Explicit short name cannot be null or whitespace.", nameof(explicitShortName));

        var fileName = ExtractFileName(longFileName);
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentException("Invalid file name.", nameof(longFileName));

        var scopeKey = NormalizePathKey(string.IsNullOrWhiteSpace(parentPath) ? string.Empty : parentPath);
        return RegisterInternal(scopeKey, fileName, explicitShortName);
    }

    /// <summary>
    /// Registers a short name mapping directly from an already-materialized short name,
    /// without re-deriving the short name from the long file name.
    /// </summary>
    /// <remarks>
    /// Unlike <see cref="RegisterExplicitShortName(string, string)"/>, this method does not
    /// normalize the collision family from the short name, so the long↔short mapping cache
    /// can be rebuilt exactly as it was when the short name was first reported.
    /// </remarks>
    /// <param name="fullLongPath">Full path (containing folder + long name), used for scope key computation.</param>
    /// <param name="shortName">Short name previously reported (e.g., "DIST-L~7.JAR").</param>
    /// <param name="collisionNumber">
    /// When &gt;= 0, sets the collision sequence for the <paramref name="familyBaseName"/>+<paramref name="familyExt"/>
    /// family. When 0 and no family is given, the collision number is derived from <paramref name="shortName"/>.
    /// When -1, collision counters are left unchanged.
    /// </param>
    /// <param name="familyBaseName">
    /// Optional explicit family base name. If neither it nor <paramref name="familyExt"/> is provided, it's derived from <paramref name="shortName"/>.
    /// </param>
    /// <param name="familyExt">
    /// Optional explicit family extension (no dot). If neither it nor <paramref name="familyBaseName"/> is provided, it's derived from <paramref name="shortName"/>.
    /// </param>
    /// <returns>
    /// true when the mapping was registered or an identical mapping already existed;
    /// false when <paramref name="shortName"/> or the long name is already bound to a different name.
    /// </returns>
    public bool RegisterShortNameDirect(string fullLongPath, string shortName, int collisionNumber = -1, string? familyBaseName = null, string? familyExt = null)
    {
        if (string.IsNullOrWhiteSpace(fullLongPath))
            throw new ArgumentException("Path cannot be null or whitespace.", nameof(fullLongPath));
        if (string.IsNullOrWhiteSpace(shortName))
            throw new ArgumentException("Short name cannot be null or whitespace.", nameof(shortName));

        var fileName = ExtractFileName(fullLongPath);
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentException("File name is empty in the path.", nameof(fullLongPath));

        var scopeKey = ExtractParentPathKey(fullLongPath);
        return RegisterDirectInternal(scopeKey, fileName, shortName, collisionNumber, familyBaseName, familyExt);
    }

    /// <summary>
    /// Registers a short name mapping directly from the already-materialized short name under a specific parent path scope,
    /// without deriving the short name from the long file name.
    /// </summary>
    public bool RegisterShortNameDirect(string parentPath, string longFileName, string shortName, int collisionNumber = -1, string? familyBaseName = null, string? familyExt = null)
    {
        if (parentPath == null) throw new ArgumentNullException(nameof(parentPath));
        if (string.IsNullOrWhiteSpace(longFileName))
            throw new ArgumentException("File name cannot be null or whitespace.", nameof(longFileName));
        if (string.IsNullOrWhiteSpace(shortName))
            throw new ArgumentException("Short name cannot be null or whitespace.", nameof(shortName));

        var fileName = ExtractFileName(longFileName);
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentException("Invalid file name.", nameof(longFileName));

        var scopeKey = NormalizePathKey(string.IsNullOrWhiteSpace(parentPath) ? string.Empty : parentPath);
        return RegisterDirectInternal(scopeKey, fileName, shortName, collisionNumber, familyBaseName, familyExt);
    }

    /// <summary>
    /// Clears all cached mappings across every path scope.
    /// </summary>
    public void ClearMapping()
    {
        lock (_lockObj)
        {
            _byPath.Clear();
        }
    }

    /// <summary>
    /// Clears the mapping for the specified parent path only.
    /// </summary>
    public void ClearMapping(string parentPath)
    {
        if (string.IsNullOrWhiteSpace(parentPath))
            return;

        var key = NormalizePathKey(parentPath);
        lock (_lockObj)
        {
            _byPath.Remove(key);
        }
    }

    public void SyncMappings(string parentPath, HashSet<string> currentLongFileNames)
    {
        if (string.IsNullOrWhiteSpace(parentPath))
            return;

        if (currentLongFileNames == null)
            return;

        var scopeKey = NormalizePathKey(parentPath);

        lock (_lockObj)
        {
            if (!_byPath.TryGetValue(scopeKey, out var scope))
                return;

            // Remove mappings for files that are not in the current list.
            var keysToRemove = new List<string>();
            foreach (var kvp in scope.LongToShort)
            {
                if (!currentLongFileNames.Contains(kvp.Key))
                {
                    keysToRemove.Add(kvp.Key);
                }
            }

            foreach (var longFileName in keysToRemove)
            {
                if (scope.LongToShort.TryGetValue(longFileName, out var shortName))
                {
                    scope.LongToShort.Remove(longFileName);
                    scope.ShortToLong.Remove(shortName);
                }
            }

            // If the scope is now empty, remove it entirely.
            if (scope.LongToShort.Count == 0 && scope.ShortToLong.Count == 0)
            {
                _byPath.Remove(scopeKey);
            }
        }
    }

    public bool RemoveMapping(string parentPath, string fileName)
    {
        if (string.IsNullOrWhiteSpace(parentPath))
            return false;

        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        var scopeKey = NormalizePathKey(parentPath);

        lock (_lockObj)
        {
            if (!_byPath.TryGetValue(scopeKey, out var scope))
                return false;

            var removed = false;

            // Remove by long name
            if (scope.LongToShort.TryGetValue(fileName, out var shortName))
            {
                scope.LongToShort.Remove(fileName);
                scope.ShortToLong.Remove(shortName);
                removed = true;
            }

            // Remove by short name
            if (scope.ShortToLong.TryGetValue(fileName, out var longName))
            {
                scope.ShortToLong.Remove(fileName);
                scope.LongToShort.Remove(longName);
                removed = true;
            }

            return removed;
        }
    }

    /// <summary>
    /// Returns all cached mappings across every path scope as a read-only dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetAllMappings()
    {
        lock (_lockObj)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var scopeKvp in _byPath)
            {
                var scopePath = scopeKvp.Key;
                var scope = scopeKvp.Value;

                foreach (var mapping in scope.ShortToLong)
                {
                    var shortName = mapping.Key;
                    var longName = mapping.Value;

                    var fullShortPath = Path.Combine(scopePath, shortName);
                    var fullLongPath = Path.Combine(scopePath, longName);

                    result[fullShortPath] = fullLongPath;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Returns all cached mappings for the specified parent path as a read-only dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetAllMappings(string parentPath)
    {
        if (string.IsNullOrWhiteSpace(parentPath))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var key = NormalizePathKey(parentPath);
        lock (_lockObj)
        {
            if (_byPath.TryGetValue(key, out var scope))
            {
                return new Dictionary<string, string>(scope.ShortToLong, StringComparer.OrdinalIgnoreCase);
            }

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public IEnumerable<string> GetAllParentPaths()
    {
        lock (_lockObj)
        {
            return new List<string>(_byPath.Keys);
        }
    }

    private string ConvertInternal(string scopeKey, string originalFileName)
    {
        lock (_lockObj)
        {
            var scope = GetOrCreateScope(scopeKey);

            // Return cached mapping if available.
            if (scope.LongToShort.TryGetValue(originalFileName, out var existing))
            {
                return existing;
            }

            SplitNameAndExtension(originalFileName, out var rawName, out var rawExt);

            // Strip all dots from the name (including trailing ones) to produce valid 8.3 short names.
            // The extension dot is preserved.
            var sanitizedName = SanitizeAndStripDots(rawName).ToUpperInvariant();
            var sanitizedExt = SanitizeName(rawExt).ToUpperInvariant();

            var nameLongerThan8 = sanitizedName.Length > MaxNameLength;
            var hasInvalid = HasInvalidChars(rawName) || HasInvalidChars(rawExt);
            var needsTruncation = nameLongerThan8 || hasInvalid;

            var baseCandidateName = nameLongerThan8
                ? TruncateForShortName(sanitizedName)
                : sanitizedName;

            var baseCandidateExt = sanitizedExt;

            // When no truncation is required, try to use the original (sanitized) name as-is.
            if (!needsTruncation)
            {
                var shortCandidate = BuildShortName(sanitizedName, sanitizedExt);
                if (!scope.ShortToLong.ContainsKey(shortCandidate))
                {
                    scope.ShortToLong[shortCandidate] = originalFileName;
                    scope.LongToShort[originalFileName] = shortCandidate;
                    return shortCandidate;
                }
            }

            // Either truncation was required or there is a name collision.
            // Create a family key based on the truncated base name and extension.
            var familyKey = (baseCandidateName ?? string.Empty) + "|" + (baseCandidateExt ?? string.Empty);

            if (!scope.CollisionCount.TryGetValue(familyKey, out var n))
            {
                n = 0;
            }

            string candidate;

            // Increment the collision counter until we find a free short name in this scope.
            do
            {
                n++;
                candidate = BuildShortNameWithNumber(baseCandidateName, baseCandidateExt, n);
            } while (scope.ShortToLong.ContainsKey(candidate));

            scope.ShortToLong[candidate] = originalFileName;
            scope.LongToShort[originalFileName] = candidate;
            scope.CollisionCount[familyKey] = n;

            return candidate;
        }
    }

    /// <summary>
    /// Registers a long name and its corresponding short name under the given scope.
    /// </summary>
    public bool RegisterLongName(string parentPath, string longName, string shortName)
    {
        if (string.IsNullOrEmpty(parentPath))
            return false;
        
        if (string.IsNullOrEmpty(longName))
            return false;
            
        if (string.IsNullOrEmpty(shortName))
            return false;

        var scopeKey = NormalizePathKey(parentPath);
        return RegisterInternal(scopeKey, longName, shortName);
    }

    private bool RegisterInternal(string scopeKey, string originalFileName, string explicitShortName)
    {
        lock (_lockObj)
        {
            var scope = GetOrCreateScope(scopeKey);

            // Sanity checks
            if (string.IsNullOrEmpty(explicitShortName))
                throw new ArgumentException("Explicit short name cannot be empty.", nameof(explicitShortName));

            // if long name already has a short mapping, and it differs, treat as conflict and keep the original.
            if (scope.LongToShort.TryGetValue(originalFileName, out var existingShort))
            {
                if (!string.Equals(existingShort, explicitShortName, StringComparison.Ordinal))
                {
                    // conflict: already have a different mapping; do not override
                    return false;
                }
            }

            // if short name already maps to a different long name, treat as conflict and keep the original.
            if (scope.ShortToLong.TryGetValue(explicitShortName, out var existingLong))
            {
                if (!string.Equals(existingLong, originalFileName, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            // If exactly the same mapping already exists, do nothing.
            if (string.Equals(existingShort, explicitShortName, StringComparison.Ordinal))
            {
                return true;
            }

            // Register the explicit short name as-is.
            scope.ShortToLong[explicitShortName] = originalFileName;
            scope.LongToShort[originalFileName] = explicitShortName;

            // Keep CollisionCount in sync so that subsequent auto-generated short names
            // do not reuse the same collision number for the same name+extension family.
            // Only tilde-style names (e.g. "FFMPEG~1.EXE") encode a collision number.
            SplitNameAndExtension(explicitShortName, out var shortName, out var shortExt);

            if (TryParseCollisionNumber(shortName, out var parsedNumber, out var parsedBase))
            {
                var sanitizedBase = SanitizeAndStripDots(parsedBase).ToUpperInvariant();
                var truncatedBase = TruncateForShortName(sanitizedBase);
                var sanitizedExt = SanitizeName(shortExt).ToUpperInvariant();

                var familyKey = (truncatedBase ?? string.Empty) + "|" + (sanitizedExt ?? string.Empty);

                if (!scope.CollisionCount.TryGetValue(familyKey, out var existingMax) || parsedNumber > existingMax)
                {
                    scope.CollisionCount[familyKey] = parsedNumber;
                }
            }

            return true;
        }
    }

    private bool RegisterDirectInternal(string scopeKey, string originalFileName, string shortName, int collisionNumber, string? familyBaseName, string? familyExt)
    {
        lock (_lockObj)
        {
            var scope = GetOrCreateScope(scopeKey);

            // if long name already has a different short mapping, treat as conflict and keep the original.
            if (scope.LongToShort.TryGetValue(originalFileName, out var existingShort))
            {
                if (!string.Equals(existingShort, shortName, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            // if short name already maps to a different long name, treat as conflict and keep the original.
            if (scope.ShortToLong.TryGetValue(shortName, out var existingLong))
            {
                if (!string.Equals(existingLong, originalFileName, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            // If exactly the same mapping already exists, do nothing.
            if (string.Equals(existingShort, shortName, StringComparison.Ordinal))
            {
                return true;
            }

            // Register the short name directly. Do not re-derive from the long file name.
            scope.ShortToLong[shortName] = originalFileName;
            scope.LongToShort[originalFileName] = shortName;

            // Keep CollisionCount in sync for collision-suffixed names.
            if (collisionNumber >= 0)
            {
                var resolvedBase = familyBaseName;
                var resolvedExt = familyExt;

                if (string.IsNullOrEmpty(resolvedBase) && string.IsNullOrEmpty(resolvedExt))
                {
                    SplitNameAndExtension(shortName, out var shortNamePart, out var shortExtPart);
                    resolvedExt = shortExtPart;

                    if (TryParseCollisionNumber(shortNamePart, out var parsedNumber, out var parsedBase))
                    {
                        if (collisionNumber == 0)
                        {
                            collisionNumber = parsedNumber;
                        }
                        resolvedBase = TruncateForShortName(parsedBase);
                    }
                    else
                    {
                        // This short name does not encode a collision number (e.g. a plain name
                        // like "README.TXT"). Seed the family with the given collisionNumber.
                        resolvedBase = TruncateForShortName(shortNamePart);
                    }
                }

                if (resolvedBase is not null)
                {
                    var familyKey = (resolvedBase ?? string.Empty) + "|" + (resolvedExt ?? string.Empty);

                    // Only raise the per-family max if this name references a higher collision number than we've seen for this family.
                    if (!scope.CollisionCount.TryGetValue(familyKey, out var existingMax) || collisionNumber > existingMax)
                    {
                        scope.CollisionCount[familyKey] = collisionNumber;
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Parses a normalized 8.3 short name part (e.g. "FFMPEG~1") into the family base name
    /// ("FFMPEG") and collision number (1). Names without a "~" followed by a positive number
    /// after at least one character return false.
    /// </summary>
    private static bool TryParseCollisionNumber(string normalizedSnName, out int collisionNumber, out string familyBase)
    {
        collisionNumber = 0;
        familyBase = null!;

        if (string.IsNullOrEmpty(normalizedSnName))
            return false;

        var tildeIndex = normalizedSnName.LastIndexOf('~');
        if (tildeIndex < 1 || tildeIndex == normalizedSnName.Length - 1)
            return false;

        var suffix = normalizedSnName.Substring(tildeIndex + 1);
        if (string.IsNullOrEmpty(suffix))
            return false;

        if (!int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out collisionNumber) || collisionNumber <= 0)
            return false;

        familyBase = normalizedSnName.Substring(0, tildeIndex);
        return true;
    }

    private string RestoreInternal(string scopeKey, string shortName)
    {
        lock (_lockObj)
        {
            if (_byPath.TryGetValue(scopeKey, out var scope) &&
                scope.ShortToLong.TryGetValue(shortName, out var longName))
            {
                return longName;
            }

            // No mapping found; return the original name.
            return shortName;
        }
    }

    /// <summary>
    /// Gets an existing scope or creates a new one for the specified parent path key.
    /// </summary>
    private PathScope GetOrCreateScope(string scopeKey)
    {
        if (!_byPath.TryGetValue(scopeKey, out var scope))
        {
            scope = new PathScope();
            _byPath[scopeKey] = scope;
        }
        return scope;
    }

    /// <summary>
    /// Normalizes a path key for consistent scope identification.
    ///
    /// Note: Drive roots and the WebDAV namespace root must remain distinct.
    /// WebDAV paths often represent "/" (namespace root), while local/SQLite paths may use "\\" (drive root).
    /// Collapsing these into one scope can cause a deeper folder (e.g. "PDF") to inherit/short-circuit on a
    /// mapping created under the wrong root.
    /// </summary>
    private static string NormalizePathKey(string path)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        var normalized = path.Replace('/', '\\').Trim();

        if (normalized.Length > 0)
        {
            var endIndex = normalized.Length;
            while (endIndex > 0 && normalized[endIndex - 1] == '\\')
            {
                endIndex--;
            }

            if (endIndex < normalized.Length)
            {
                normalized = endIndex == 0
                    ? "\\"
                    : normalized.Substring(0, endIndex) + "\\";
            }
        }

        if (normalized.Length == 2 && normalized[1] == ':')
        {
            return normalized + "\\";
        }

        if (normalized == "\\" || normalized == "\\\\")
        {
            return normalized;
        }

        if (!normalized.EndsWith("\\", StringComparison.Ordinal))
        {
            normalized += "\\";
        }

        var trimmedEndIndex = normalized.Length;
        while (trimmedEndIndex > 1 &&
               normalized[trimmedEndIndex - 1] == '\\' &&
               normalized[trimmedEndIndex - 2] == '\\')
        {
            trimmedEndIndex--;

            if (trimmedEndIndex == 2)
                break;
        }

        if (trimmedEndIndex < normalized.Length)
        {
            normalized = normalized.Substring(0, trimmedEndIndex) + "\\";
        }

        return normalized;
    }

    private static string ExtractParentPathKey(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath))
            return string.Empty;

        var fileName = ExtractFileName(fullPath);
        if (string.IsNullOrEmpty(fileName))
        {
            return NormalizePathKey(fullPath);
        }

        var parentLength = fullPath.Length - fileName.Length;
        if (parentLength <= 0)
            return string.Empty;

        var parentPath = fullPath.Substring(0, parentLength);
        return NormalizePathKey(parentPath);
    }

    /// Splits a file name into its name and extension components.
    /// Handles known composite double extensions (like .tar.gz) as a whole.
    private static void SplitNameAndExtension(string fileName, out string namePart, out string extensionPart)
    {
        // Odd case: name part is empty, but there is an extension (e.g. ".gitignore").
        var firstDot = fileName.LastIndexOf('.');
        if (firstDot == 0)
        {
            namePart = string.Empty;
            extensionPart = fileName.Length > 1 ? fileName.Substring(1) : string.Empty;
            return;
        }

        // Normal case: no dot.
        if (firstDot <= 0)
        {
            namePart = fileName;
            extensionPart = string.Empty;
            return;
        }

        // Check for composite double extensions (like .tar.gz).
        var prevDot = fileName.LastIndexOf('.', firstDot - 1);
        if (prevDot >= 0)
        {
            var len = fileName.Length - prevDot;
            if (len >= 6 && len <= 12 && (firstDot - prevDot) > 1)
            {
                var candidate = fileName.Substring(prevDot, len);
                if (CompositeDoubleExtensions.Contains(candidate))
                {
                    namePart = fileName.Substring(0, prevDot);
                    extensionPart = fileName.Substring(prevDot + 1);
                    return;
                }
            }
        }

        // Default: split at the last dot.
        namePart = fileName.Substring(0, firstDot);
        extensionPart = fileName.Substring(firstDot + 1);
    }

    /// <summary>
    /// Extracts the file name part from either a full path or a plain file name.
    /// </summary>
    private static string ExtractFileName(string pathOrName)
    {
        if (string.IsNullOrEmpty(pathOrName))
            return pathOrName;

        // Find the last directory separator (\ or /) and return the part after it.
        var idx = pathOrName.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        if (idx < 0)
            return pathOrName;

        if (idx == pathOrName.Length - 1)
            return string.Empty;

        return pathOrName.Substring(idx + 1);
    }
    
    /// <summary>
    /// Removes invalid characters from a name or extension for short-name generation.
    /// </summary>
    private static string SanitizeName(string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            if (!IsInvalidChar(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Removes invalid characters and all dots from a name for 8.3 short-name generation (not for extension).
    /// </summary>
    private static string SanitizeAndStripDots(string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            // Skip all dots (including trailing ones) because 8.3 names cannot have dots in the name part.
            if (c != '.' && !IsInvalidChar(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns true if the input contains any invalid characters for 8.3 shortnames.
    /// </summary>
    private static bool HasInvalidChars(string input)
    {
        if (string.IsNullOrEmpty(input))
            return false;

        foreach (var c in input)
        {
            if (IsInvalidChar(c))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true if the character is considered invalid for the purpose of 8.3 short names.
    /// Uses a 256-length lookup table. Characters outside that range are treated as valid.
    /// </summary>
    private static bool IsInvalidChar(char c)
    {
        // C# 'char' is a 16-bit UTF-16 code unit, but only the range 0-255 is checked.
        // Other characters (e.g. CJK, emoji) are valid for long filenames
        // and should NOT trigger truncation.
        return c < 0x100 && InvalidCharLookup[(int)c];
    }

    /// <summary>
    /// Initializes a 256-length bool lookup table indicating invalid characters.
    /// </summary>
    private static bool[] InitInvalidCharLookup()
    {
        var lut = new bool[256];
        var invalid = new char[]
        {
            ' ', '"', '/', '\\', '[', ']', ':', ';', '|', '=', ',', '*', '?', '+', '<', '>'
        };

        foreach (var c in invalid)
        {
            if (c < 0x100)
                lut[c] = true;
        }

        return lut;
    }

    /// <summary>
    /// Truncates a name longer than 8 chars to the base length (6 chars)
    /// used for collision names.
    /// </summary>
    private static string TruncateForShortName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return string.Empty;

        return name.Length <= MaxNameLength
            ? name
            : name.Substring(0, Math.Min(TruncatedNameBaseLength, name.Length));
    }

    /// <summary>
    /// Builds the non-numbered short file name, e.g. "SHORT.TXT".
    /// </summary>
    private static string BuildShortName(string name, string ext)
    {
        if (string.IsNullOrEmpty(ext))
            return name;

        return name + "." + ext;
    }

    /// <summary>
    /// Builds a collision short file name, e.g. "SAMPL~12.TXT".
    /// </summary>
    private static string BuildShortNameWithNumber(string baseName, string ext, int number)
    {
        var suffix = "~" + number;

        var available = Math.Max(0, MaxNameLength - suffix.Length);
        var truncated = baseName.Length > available && available > 0
            ? baseName.Substring(0, available)
            : (available == 0 ? string.Empty : baseName);

        var shortName = truncated + suffix;
        if (shortName.Length > MaxNameLength)
        {
            shortName = shortName.Substring(0, MaxNameLength);
        }

        if (string.IsNullOrEmpty(ext))
            return shortName;

        return shortName + "." + ext;
    }

    /// <summary>
    /// Per-folder namespace containing bidirectional long<->8.3 mappings and collision counters.
    /// </summary>
    private sealed class PathScope
    {
        public readonly Dictionary<string, string> ShortToLong = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> LongToShort = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> CollisionCount = new(StringComparer.OrdinalIgnoreCase);
    }

    // In-memory mapping cache with per-folder scoping.
    // Key: normalized folder path (e.g., "\\" for drive root, "C:\Folder1\" for subfolders).
    // Value: bidirectional maps of long names <-> short names, plus collision counter.
    private readonly Dictionary<string, PathScope> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lockObj = new();
}
