/*
 * Caches per-customer path entries in the process-wide default MemoryCache, each expiring at an
 * absolute time. Every method builds its key through BuildKey, so lookups ignore letter case, and
 * a null or empty path is a no-op or a miss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace WebDAV.SQLiteClient;

public static class CloudCache
{
    private static readonly MemoryCache _cache = MemoryCache.Default;

    /// <summary>
    /// The key joins the customer and the lowercased path, e.g. "/Docs/A.txt" for customer 42 gives
    /// "CloudCache_42_/docs/a.txt", so customers never share an entry.
    /// </summary>
    private static string BuildKey(string path, long customerID)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        // 统一路径大小写
        var normalized = path.ToLower();
        return $"CloudCache_{customerID}_{normalized}";
    }

    public static void Set(string path, long customerID, bool bReshare, DateTime absoluteExpiration)
    {
        if (string.IsNullOrEmpty(path))
            return;

        var key = BuildKey(path, customerID);
        var item = new CloudCacheItem(path, customerID, bReshare);
        var policy = new CacheItemPolicy { AbsoluteExpiration = absoluteExpiration };
        _cache.Set(key, item, policy);
    }

    public static CloudCacheItem? Get(string path, long customerID)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        var key = BuildKey(path, customerID);
        return _cache.Get(key) as CloudCacheItem;
    }

    public static void Remove(string path, long customerID)
    {
        if (string.IsNullOrEmpty(path))
            return;

        var key = BuildKey(path, customerID);
        _cache.Remove(key);
    }

    public static bool Contains(string path, long customerID)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        var key = BuildKey(path, customerID);
        return _cache.Contains(key);
    }

    /// <summary>
    /// Counts every entry in the shared default cache, including ones not added by this class.
    /// </summary>
    public static long GetCount()
    {
        return _cache.GetCount();
    }

    public static void Clear()
    {
        // 逐一移除
        var keys = _cache.ToList();
        foreach (var kv in keys)
        {
            _cache.Remove(kv.Key);
        }
    }
}
