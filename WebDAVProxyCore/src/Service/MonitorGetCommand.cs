/*
 * Keeps a process-wide map from a path string to a GetCommandInfo record (file size, modification
 * time and a download flag), reached through the lazily created Singleton. Callers store a record
 * with Add, test for it with IsExist, read it with GetInfo and drop it with Remove. Every
 * operation takes the same static lock that also guards creation of the singleton.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WebDAVProxyCore.Service
{
    public class MonitorGetCommand
    {

        /// <summary>
        /// Keyed by the exact path string, so lookups are case-sensitive and must use the same
        /// spelling that was given to Add.
        /// </summary>
        private ConcurrentDictionary<String, GetCommandInfo> dict = new ConcurrentDictionary<String, GetCommandInfo>();

        private static readonly object locker = new object();
        
        private static MonitorGetCommand singleton = null;
        public static MonitorGetCommand Singleton
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each building their
                // own instance.
                if (MonitorGetCommand.singleton == null)
                {
                    lock (locker)
                    {
                        if (MonitorGetCommand.singleton == null)
                        {
                            MonitorGetCommand.singleton = new MonitorGetCommand();
                        }
                    }
                }
                return MonitorGetCommand.singleton;
            }
        }

        public void Add(String path, GetCommandInfo info)
        {
            lock (locker)
            {

                // A later Add for a path that is already stored replaces its record instead of
                // keeping the first one.
                if (!dict.ContainsKey(path))
                {
                    dict.TryAdd(path, info);
                }
                else dict[path] = info;

            }
        }

        public Boolean IsExist(String path)
        {
            lock (locker)
            {

                return dict.ContainsKey(path);

            }
        }

        public void Remove(String path)
        {
            lock (locker)
            {

                GetCommandInfo removed = new GetCommandInfo();
                dict.TryRemove(path, out removed);

            }


        }

        public GetCommandInfo GetInfo(String path)
        {
            lock (locker)
            {

                GetCommandInfo info = new GetCommandInfo();


                if (dict.TryGetValue(path, out info))
                {
                    return info;
                }

                // A path with no entry gives null, not an empty record.
                return null;

            }



        }

    }

    public class GetCommandInfo
    {
        public Int64 fileSize;
        /// <summary>
        /// Holds the Unix epoch until a caller sets it.
        /// </summary>
        public DateTime modifyTime = new DateTime(1970, 1, 1);
        public Boolean bDownloadFile = true;
    }
}
