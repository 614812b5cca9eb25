/*
 * Keeps a set of paths lowercased on entry, so Enqueue, IsInQueue and Remove treat paths that
 * differ only in case as the same path. Adding a path that is already present has no effect.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using WebDAVProxyCore.Data;

namespace WebDAVProxyCore.Util
{

    public class MacUploadQueue
    {
        HashSet<String> hsPath = new HashSet<String>();

        public void Enqueue(String path)
        {

            hsPath.Add(path.ToLower());

        }

        public Boolean IsInQueue(String path)
        {
            return hsPath.Contains(path.ToLower());

        }

        public void Remove(String path)
        {

            hsPath.Remove(path.ToLower());


        }
    }


}
