/*
 * Tracks the bytes done for one transfer and estimates its speed. Increase adds each block and
 * records a bytes-per-second sample on the first block, at completion, or when more than 200 ms
 * have passed; each sample uses the bytes and time since the previous one. GetSpeed and
 * GetSpeedInDouble average the recent samples, and GetRemainingTime divides the bytes left by that
 * average. UploadFirstBlock sets the start time for the first sample.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;

namespace WebDAVProxyCore.Util
{
    public class Progress
    {
        /// <summary>
        /// Static, so every Progress instance shares this one lock.
        /// </summary>
        private static object locker = new object();
        public Action CurrentAct;
        public String Object;
        private DateTime lastRequest = DateTime.MinValue;
        public Int64 TotalSize;
        public Int64 Done;
        private Int64 lastDone;
        private Double lastSpeed;
        private string message;
        /// <summary>
        /// Holds at most 11 samples, because one is dropped only when more than 10 are present
        /// before adding a new one.
        /// </summary>
        ConcurrentQueue<Double> conSpeed = new ConcurrentQueue<Double>();


        public Progress(Int64 _total)
        {
            this.TotalSize = _total;
        }



        public void UploadFirstBlock(Boolean delay = false)
        {
            if (delay)
                this.lastRequest = DateTime.Now.AddMilliseconds(-500);//speed measurement won't start before 500 milliseconds - to make it nore accurate
            else
                this.lastRequest = DateTime.Now;
        }

        public void Increase(Int64 blockSize)
        {
            lock (locker)
            {
                TimeSpan tsSinceLastUpdate = DateTime.Now.Subtract(this.lastRequest);

                Boolean startMeasureSpeed = false;
                // Checked before the block is added, so Done == 0 means this is the first block.
                if (this.Done == 0)
                {
                    startMeasureSpeed = true;
                }
                else if (this.Done == this.TotalSize)
                {
                    startMeasureSpeed = true;
                }
                else if (tsSinceLastUpdate.TotalMilliseconds > 200)
                {
                    startMeasureSpeed = true;
                }

                Interlocked.Add(ref this.Done, blockSize);

                if (startMeasureSpeed)
                {
                    tsSinceLastUpdate = DateTime.Now.Subtract(this.lastRequest);

                    // Example: with lastDone 0, Done now 1,048,576 and 0.5 s since lastRequest,
                    // the sample is 2,097,152 bytes per second. Zero or negative progress, as
                    // after Decrease, records 0. If UploadFirstBlock was never called, lastRequest
                    // is DateTime.MinValue and the first sample comes out near zero.
                    long bytes = this.Done - this.lastDone;
                    double kb;
                    if (bytes > 0)
                        kb = bytes / tsSinceLastUpdate.TotalSeconds;
                    else
                        kb = 0;

                    if (this.conSpeed.Count > 10)
                    {
                        double single = 0;
                        this.conSpeed.TryDequeue(out single);
                    }
                    this.lastSpeed = kb;
                    this.conSpeed.Enqueue(kb);

                    this.lastRequest = DateTime.Now;
                    this.lastDone = Done;
                }
            }
        }

        public void Decrease(Int64 blockSize)
        {
            // Subtracts without taking the lock and leaves lastDone and the samples untouched.
            Interlocked.Add(ref this.Done, -1 * blockSize);
        }

        public String GetSpeed(String cached = "")
        {
            if (!String.IsNullOrEmpty(cached))
            {
                // Any non-empty cached value returns the literal "Cache" before speed is read.
                return "Cache";
            }

            Int64 speedCounter = 0;
            lock (locker)
            {
                if (this.conSpeed.Count == 0)
                {
                    speedCounter = StringUtil.StrToLong(this.lastSpeed);
                }
                else
                    speedCounter = StringUtil.StrToLong(this.conSpeed.Average());
            }
            // A finished transfer whose speed is zero shows an empty string instead of a formatted
            // size.
            if (speedCounter == 0 && this.Done == this.TotalSize)
            {
                return "";
            }

            return (StringUtil.FormatSize(speedCounter) + "/s");
        }
        public Double GetSpeedInDouble()
        {
            lock (locker)
            {
                if (this.conSpeed.Count == 0)
                {
                    return this.lastSpeed;
                }
                return this.conSpeed.Average();
            }
        }
        public Int64 GetRemainingTime()
        {
            Int64 iTime;
            Double speed = this.GetSpeedInDouble();
            if (speed > 0)
            {
                // Uses lastDone, the total at the last sample, rather than Done. Example:
                // TotalSize 10,000,000, lastDone 4,000,000 and an average of 2,000,000 per second
                // give 3 seconds.
                iTime = (Int64)((this.TotalSize - this.lastDone) / speed);
            }
            else
                iTime = 0;
            return iTime;
        }

        /// <summary>
        /// Stores msg as the Message value.
        /// </summary>
        public void GetMessage(String msg)
        {
            this.message = msg;
        }

        public String Message { get { return this.message; } set { this.message = value; } }

        public DateTime LastSendTime { get; set; }
    }
}
