/*
 * Tunes how many parallel connections to use from throughput samples. Each EstimateConnsNum call
 * compares the new speed with the previous one and may start a trial with one more connection. A
 * later sample keeps or drops that trial, and a large fall in speed removes a connection. testGap
 * sets how soon the next evaluation may run. The result is always clamped to 1..4.
 */
using System;

namespace WebDAVProxyCore.Util
{
    public class DynaConcurrentConnMgr
    {
        /// <summary>
        /// Upper bound applied to both the stored and returned counts after each estimate.
        /// </summary>
        private const int maxConnNum = 4;
        private int currentConnsNum = 1;
        private int tryingConnsNum = 1;
        private double speed = 0.0;
        private DateTime dtLastEstimateTime = DateTime.MinValue;
        /// <summary>
        /// Minimum milliseconds between evaluations: 5 s normally, 10 s while a trial is running
        /// (detected by testGap == gapInTesting), and 120 s after ReInitialize.
        /// </summary>
        private int testGap = 5 * 1000;
        private int gapInTesting = 10 * 1000;

        public DynaConcurrentConnMgr(int initConnNums)
        {
            currentConnsNum = initConnNums;
            tryingConnsNum = currentConnsNum;
        }

        /// <summary>
        /// Re-Initialize the Connection. Reduce the numbers at one time, and then re-try sending. 
        /// </summary>
        public void ReInitialize()
        {
            // Drops one connection (never below 1), cancels any trial and holds the count for 120
            // s before speed is evaluated again.
            if (currentConnsNum > 1)
                currentConnsNum--;
            if (currentConnsNum < 1)
                currentConnsNum = 1;
            tryingConnsNum = currentConnsNum;
            dtLastEstimateTime = DateTime.Now;
            testGap = 120 * 1000;
        }

        public int GetConcurrentConnsNum()
        {
            return currentConnsNum;
        }

        /// <summary>
        /// Returns the count to use next.
        /// </summary>
        public int EstimateConnsNum(double newSpeed)
        {
            int retConnNum = currentConnsNum;

            lock (this)
            {
                DateTime dtNow = System.DateTime.Now;
                double testMsec = dtNow.Subtract(dtLastEstimateTime).TotalMilliseconds;
                // Within the gap no evaluation runs: a running trial keeps its trial count,
                // otherwise the current count is kept.
                if (testMsec < testGap)
                {
                    if (testGap == gapInTesting)//testing
                    {
                        return tryingConnsNum;
                    }
                    else
                    {
                        return currentConnsNum;
                    }
                }
                else
                {
                    testGap = 5 * 1000;//Resume to 5 seconds
                }

                // Judges a trial by speed per connection. Example: 800 at 2 connections is 400
                // each; a trial at 3 giving 1100 is about 367, above 320, so 3 is adopted. Below
                // 200 each, one connection is removed.
                if (tryingConnsNum != currentConnsNum)
                {
                    double speedPerConn = speed / currentConnsNum;
                    double newSpeedPerConn = newSpeed / tryingConnsNum;
                    if (newSpeedPerConn > speedPerConn * 0.8)
                    {//Suppose close. Increase connections!
                        currentConnsNum = tryingConnsNum;
                        retConnNum = currentConnsNum;
                    }
                    else
                    {
                        if (newSpeedPerConn < speedPerConn * 0.5)
                        {//Here is a big decrease. We need to reduce connections.
                            currentConnsNum--;
                            tryingConnsNum = currentConnsNum;
                            retConnNum = currentConnsNum;
                        }
                        else
                        {//suppose we still do not need 1 more connection
                            tryingConnsNum = currentConnsNum;
                            retConnNum = currentConnsNum;
                        }
                    }
                }
                else
                {
                    // Without a trial, a speed above 80% of the last one starts a 10-second trial
                    // with one more connection; at start speed is 0, so any positive sample does.
                    // Below 50%, one connection is removed, and in between nothing changes.
                    if (newSpeed > speed * 0.8)
                    {
                        tryingConnsNum = currentConnsNum + 1;
                        retConnNum = tryingConnsNum;
                        testGap = gapInTesting;
                    }
                    else
                    {
                        if (newSpeed < speed * 0.5)
                        {//Here is a big decrease. We need to reduce connections.
                            currentConnsNum--;
                            tryingConnsNum = currentConnsNum;
                            retConnNum = currentConnsNum;
                        }
                    }
                }

                speed = newSpeed;
                dtLastEstimateTime = dtNow;
            }

            // Clamping runs outside the lock, after the new speed and time are stored.
            if (currentConnsNum < 1)
                currentConnsNum = 1;
            if (currentConnsNum > maxConnNum)
                currentConnsNum = maxConnNum;
            if (retConnNum < 1)
                retConnNum = 1;
            if (retConnNum > maxConnNum)
                retConnNum = maxConnNum;
            return retConnNum;
        }
    }
}
