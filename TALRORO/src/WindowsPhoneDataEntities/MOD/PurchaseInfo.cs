/*
 * Describes one purchase for binding: each setter goes through BindableBase.SetProperty, and the
 * two price parts also announce AmountString, which ToString returns as the display text.
 */
using TALRORO.Common.Enums;
using System;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class PurchaseInfo : BindableBase
    {
        string productid;
        public string ProductID
        {
            get { return productid; }
            set { SetProperty<string>(ref productid, value, "ProductID"); }
        }

        string amountUnit;
        public string AmountUnit
        {
            get { return amountUnit; }
            // AmountString is computed from this field, so when SetProperty returns true its
            // change is announced as well; the Amount setter does the same.
            set { if (SetProperty<string>(ref amountUnit, value, "AmountUnit")) { NotifyPropertyChange("AmountString"); } }
        }

        double amount;
        public double Amount
        {
            get { return amount; }
            set { if (SetProperty<double>(ref amount, value, "Amount")) { NotifyPropertyChange("AmountString"); } }
        }

        public string AmountString
        {
            // Joins unit then number, e.g. AmountUnit "$" and Amount 4.99 give "$4.99"; a null
            // unit adds nothing, and the number follows the current culture's format.
            get { return AmountUnit + Amount.ToString(); }
        }

        EnumPurchaseType purchasetype;
        public EnumPurchaseType PurchaseType
        {
            get { return purchasetype; }
            set { SetProperty<EnumPurchaseType>(ref purchasetype, value, "PurchaseType"); }
        }

        string receiptstr;
        public string ReceiptStr
        {
            get { return receiptstr; }
            set { SetProperty<string>(ref receiptstr, value, "ReceiptStr"); }
        }

        Guid transactionID;
        public Guid TransactionID
        {
            get { return transactionID; }
            set { SetProperty<Guid>(ref transactionID, value, "TransactionID"); }
        }

        public override string ToString()
        {
            return this.AmountString;
        }
    }
}
