/*
 * Tracks a transfer's total and completed byte counts, a cancel flag and the current item name.
 * Speed and remaining-time queries are passed to a SpeedCalculator, which only the sized
 * constructor creates. IncreaseDoneSize is the thread-safe way to add progress and also feeds the
 * calculator; the DoneSize setter does neither.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD;

using TALRORO.Common.Util;
using System.Collections.Concurrent;


public class ProgressInfo
{
    private bool bIscancel;

    public SpeedCalculator speedCalculator;

    private long totalSize;
    private long doneSize;

    private string currObjName;



    /// <summary>
    /// Leaves speedCalculator null, so Speed reports "N/A" and RemainingTime reports 0.
    /// </summary>
    public ProgressInfo()
    {
    }

    public ProgressInfo(long _totalSize)
    {
        this.totalSize = _totalSize;
        // The calculator keeps this total, and later TotalSize changes do not reach it.
        this.speedCalculator = new SpeedCalculator(_totalSize);
    }

    //使用线程安全方法 Interlocked.Add(ref long size)直接增加

    /// <summary>
    ///         /// 设置是否终止
    ///         /// </summary>
    public bool bIsCancel
    {
        get { return bIscancel; }
        set { bIscancel = value; }
    }

    /// <summary>
    ///         /// 文件总大小
    ///         /// </summary>
    public long TotalSize
    {
        get { return totalSize; }
        set { totalSize = value; }
    }

    /// <summary>
    ///         /// 已完成大小
    ///         /// </summary>     
    public long DoneSize
    {
        get { return doneSize; }
        set { doneSize = value; }
    }

    public void IncreaseDoneSize(long done)
    {
        // Interlocked.Add stops concurrent workers from losing each other's updates to doneSize.
        System.Threading.Interlocked.Add(ref this.doneSize, done);
        if (this.speedCalculator != null)
            this.speedCalculator.Increase(done);
    }

    /// <summary>
    ///         /// 这次增加的字节
    ///         /// </summary>
    public long DoneThisTime { get; set; }

    /// <summary>
    ///         /// 进度百分比
    ///         /// </summary>
    public float Precent
    {
        get
        {
            // Returns a fraction from 0 to 1, not a percentage: 50 done of 200 gives 0.25. A zero
            // total returns 0 instead of dividing by zero.
            if (TotalSize == 0) return 0;
            return (float)(DoneSize * 1.0f / TotalSize * 1.0);
        }
    }

    /// <summary>
    ///         /// 速度
    ///         /// </summary>
    public string Speed
    {
        get
        {
            if (this.speedCalculator == null)
                return "N/A";
            return this.speedCalculator.GetSpeed();
        }
    }

    /// <summary>
    /// 预计还有多少秒结束
    /// </summary>
    public long RemainingTime
    {
        get
        {
            if (this.speedCalculator == null)
                return 0;
            return this.speedCalculator.GetRemainingTime();
        }
    }

    /// <summary>
    ///         /// 进度名称
    ///         /// </summary>
    public string CurrObjName
    {
        get { return currObjName; }
        set { currObjName = value; }
    }

    public string DoneSizeToString
    {
        get { return DoneSize.ToString(); }
    }

    public string TotalSizeToString
    {
        get { return TotalSize.ToString(); }
    }
}
