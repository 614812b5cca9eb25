/*
 * Estimates transfer speed and time left from the byte counts passed to Increase. A sample is
 * taken on the first block, on the block that reaches the total exactly, and whenever more than
 * 200 ms have passed since the last sample. Recent samples are kept in a queue and combined with
 * decaying weights.
 */
using System;
using System.Collections.Concurrent;

using TALRORO.Common.Util;

namespace TALRORO.WindowsPhoneDataEntities.MOD;

public class SpeedCalculator
{
    /// <summary>
    /// Starts 201 ms in the past, so the first sample's interval is above zero even if
    /// UploadFirstBlock is never called.
    /// </summary>
    private DateTime lastRequest = DateTime.Now.AddMilliseconds(-201);
    private long lastDone;
    ConcurrentQueue<double> conSpeed = new ConcurrentQueue<double>();
    private double lastSpeed;

    private long TotalSize;
    private long Done;

    public DateTime LastSendTime { get; set; }

    public SpeedCalculator(long _total)
    {
        this.TotalSize = _total;
    }

    public void UploadFirstBlock()
    {
        this.lastRequest = DateTime.Now;
    }

    public void Increase(long blockSize)
    {
        TimeSpan ts = DateTime.Now.Subtract(this.lastRequest);
        bool needCalSpeed = false;
        if (Done == 0)
        {//第一个
            needCalSpeed = true;
        }
        else if (Done + blockSize == TotalSize)
        {//最后一个
            needCalSpeed = true;
        }
        else if (ts.TotalMilliseconds > 200)//超过200ms计算速度
        {
            needCalSpeed = true;
        }

        System.Threading.Interlocked.Add(ref this.Done, blockSize);

        if (needCalSpeed)
        {
            ts = DateTime.Now.Subtract(this.lastRequest);
            // A sample is the bytes added since the last sample divided by the seconds since it.
            // For example, 500,000 bytes over 250 ms gives 2,000,000 B/s.
            long sectiondone = this.Done - this.lastDone;
            double lspeed;
            if (sectiondone > 0)
            {
                lspeed = sectiondone / ts.TotalSeconds;
            }
            else
            {
                lspeed = 0;
            }
            // Dropping one entry once more than 10 are held caps the queue at 11 samples.
            if (conSpeed.Count > 10)
            {
                double obj;
                this.conSpeed.TryDequeue(out obj);
            }
            this.lastSpeed = lspeed;
            this.conSpeed.Enqueue(lspeed);
            this.lastRequest = DateTime.Now;
            this.lastDone = this.Done;
        }
    }

    public void Decrease(long blockSize)
    {
        // Only Done is reduced; lastDone and the stored samples are left unchanged, so the next
        // sample can see no new bytes and record a speed of 0.
        System.Threading.Interlocked.Add(ref this.Done, -1 * blockSize);
    }

    public string GetSpeed()
    {
        if (conSpeed.Count == 0)
        {
            // The queue is empty only before the first sample, when lastSpeed is still 0.
            return StringUtil.FormatSize(StringUtil.StrToLong(lastSpeed, 0), "B") + "/S";
        }
        else
        {
            return StringUtil.FormatSize(StringUtil.StrToLong(GetAverageSpeedValue(), 0), "B") + "/S";
        }
    }



    private double GetAverageSpeedValue()
    {
        int count = 1;
        int cnscount = this.conSpeed.Count;

        double sigspeed = 0;
        float percent = 1.0f;
        // The queue enumerates oldest first, with weights of 0.4, 0.24, 0.144 and so on. The
        // weights are not rescaled, so samples of 100 and 200 give 40 + 48 = 88.
        foreach (double item in this.conSpeed)
        {
            float weight = percent * 0.4f;
            sigspeed = sigspeed + item * weight;
            count++;
            percent = percent - weight;
        }

        return sigspeed;
    }

    public double GetSpeedInDouble()
    {
        if (conSpeed.Count == 0)
        {
            return lastSpeed;
        }
        else
        {
            return GetAverageSpeedValue();
        }
    }


    public long GetRemainingTime()
    {
        long left;
        if (conSpeed.Count > 0)
            left = (long)((this.TotalSize - lastDone) / GetAverageSpeedValue());
        else
            left = (long)((this.TotalSize - lastDone) / this.lastSpeed);
        return left;
    }
}
