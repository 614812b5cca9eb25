/*
 * Keeps an account's balance and quota figures for data binding, with formatted text views of the
 * byte counts and the cash. Each setter raises a notice for its formatted companion only when
 * SetProperty returns true, so setting the same value again sends nothing further. The formatted
 * getters read through the public properties. Byte counts are formatted with StringUtil.FormatSize
 * in unit B.
 */
using TALRORO.Common.Util;
using System;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// 现金余额
    /// </summary>
    public class AccountBalance : BindableBase
    {
        /// <summary>
        /// Notification names for the formatted views. Each string must equal the name of the
        /// property it refreshes, spelling included, as in FotmatedMaxspace.
        /// </summary>
        private const string StrFotmatedMaxspace = "FotmatedMaxspace";
        private const string StrFormatedFileSpaceUsed = "FormatedFileSpaceUsed";
        private const string StrFormatedMaxdownloadBytes = "FormatedMaxdownloadBytes";
        private const string StrFormatedUsedDownloadBtye = "FormatedUsedDownloadBtye";
        private const string StrFormatedCashBalance = "FormatedCashBalance";
        private const string StrFormatedSvcCouponBalance = "FormatedSvcCouponBalance";
        private const string StrFormatedCreditLine = "FormatedCreditLine";
        private const string StrFormatLastGetTime = "FormatLastGetTime";

        /// <summary>
        /// CustomerID has no formatted view, so its setter raises only its own name.
        /// </summary>
        private long customerID;


        public long CustomerID
        {
            get { return this.customerID; }
            set { SetProperty(ref customerID, value, "CustomerID"); }
        }

        private long maxspace;

        public long Maxspace
        {
            get { return this.maxspace; }
            set
            {
                // SetProperty's result gates the extra notice, so FotmatedMaxspace is re-read only
                // when SetProperty returns true.
                if (SetProperty(ref maxspace, value, "Maxspace"))
                {
                    this.NotifyPropertyChange(StrFotmatedMaxspace);
                }
            }
        }

        private long maxdownloadBytes;

        public long MaxdownloadBytes
        {
            get { return this.maxdownloadBytes; }
            set
            {
                if(SetProperty(ref maxdownloadBytes, value, "MaxdownloadBytes"))
                {
                    base.NotifyPropertyChange(StrFormatedMaxdownloadBytes);
                }
            }
        }

        private long usedMaxdownloadBytes;

        public long UsedMaxdownloadBytes
        {
            get { return this.usedMaxdownloadBytes; }
            set
            {
                if (this.SetProperty(ref usedMaxdownloadBytes, value, "UsedMaxdownloadBytes"))
                {
                    this.NotifyPropertyChange(StrFormatedUsedDownloadBtye);
                }
            }
        }



        /// <summary>
        /// Money values are kept as doubles; FormatedCashBalance shows the cash with two decimals.
        /// </summary>
        private double cashBalance;
        public double CashBalance
        {
            get { return cashBalance; }
            set
            {
                if (SetProperty(ref cashBalance, value, "CashBalance"))
                {
                    this.NotifyPropertyChange(StrFormatedCashBalance);
                }
            }
        }


        private double svcCouponBalance;

        public double SvcCouponBalance
        {
            get { return this.svcCouponBalance; }
            set
            {
                if (SetProperty(ref svcCouponBalance, value, "SvcCouponBalance"))
                {
                    this.NotifyPropertyChange(StrFormatedSvcCouponBalance);
                }
            }
        }

        private double creditLine;

        public double CreditLine
        {
            get { return this.creditLine; }
            set
            {
                if (SetProperty(ref creditLine, value, "CreditLine"))
                {
                    this.NotifyPropertyChange(StrFormatedCreditLine);
                }
            }
        }


        private long frileSpaceUsed;
        public long FileSpaceUsed
        {
            get { return frileSpaceUsed; }
            set
            {
                if (SetProperty(ref frileSpaceUsed, value, "FileSpaceUsed"))
                {
                    this.NotifyPropertyChange(StrFormatedFileSpaceUsed);
                }
            }
        }


        private long usedDownloadBtye;

        public long UsedDownloadBtye
        {
            get { return this.usedDownloadBtye; }
            set
            {
                if (SetProperty(ref usedDownloadBtye, value, "UsedDownloadBtye"))
                {
                    this.NotifyPropertyChange(StrFormatedUsedDownloadBtye);
                }
            }
        }



        /// <summary>
        /// Maxspace格式后的值
        /// </summary>
        public string FotmatedMaxspace
        {
            // Formats the current Maxspace. Views re-read it only when Maxspace's setter raises
            // the name held in StrFotmatedMaxspace.
            get { return StringUtil.FormatSize(this.Maxspace,"B"); }
        }


        /// <summary>
        /// FileSpaceUsed格式后的值
        /// </summary>
        public string FormatedFileSpaceUsed
        {
            get { return StringUtil.FormatSize(this.FileSpaceUsed, "B"); }
        }


        /// <summary>
        /// MaxdownloadBytes格式后的值
        /// </summary>
        public string FormatedMaxdownloadBytes
        {
            get { return StringUtil.FormatSize(this.MaxdownloadBytes, "B"); }
        }

        /// <summary>
        /// UsedDownloadBtye格式后的值
        /// </summary>
        public string FormatedUsedDownloadBtye
        {
            get { return StringUtil.FormatSize(this.UsedDownloadBtye, "B"); }
        }

        public string FormatedCashBalance
        {
            // A fixed dollar sign plus two decimals, so 12.5 gives $12.50. ToString uses the
            // current culture, so the decimal separator can differ.
            get { return "$" + CashBalance.ToString("F2"); }
        }



        /// <summary>
        /// Stays DateTime.MinValue until set.
        /// </summary>
        private DateTime lastGetTime;

        public DateTime LastGetTime
        {
            get { return this.lastGetTime; }
            set
            {
                if (SetProperty(ref lastGetTime, value, "LastGetTime"))
                {
                    this.NotifyPropertyChange(StrFormatLastGetTime);
                }
            }
        }
    }
}
