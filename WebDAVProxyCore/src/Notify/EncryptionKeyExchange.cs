/*
 * Asks the notify client registered under a machine ID for an encryption key for one file, through
 * NotifyManager.SendwithAnswer, and returns the key from the answer.
 */
using System;
using DataContract.Command;
using TALRORO.Common.Encryption;
using TALRORO.Common.Util;

namespace WebDAVProxyCore.Notify
{
    public class EncryptionKeyExchange
    {
        public EncryptionKeyExchange(string machineID, string filepath, int act)
        {
            _machineID = machineID;
            _filepath = filepath;
            Action = act;
        }

        public string RequireNewKey(bool retEncKey)
        {
            var command = new EncryptionKeyMessage { FileName = _filepath };
            command.SesID = _sesID;
            command.Action = Action;
            command.Result = retEncKey ? @"OK" : @"Failed";
            EncryptionKeyMessage ek = null;

            // A request that reports failure waits at most two minutes, given in milliseconds.
            int timeout = 2 * 60 * 1000;
            if (retEncKey)
            {
                timeout = 0;        // 0 means wait forever
            }
            try
            {
                ek = (EncryptionKeyMessage)NotifyManager.Instance.SendwithAnswer(command, _machineID, timeout);
            }
            catch(TimeoutException)
            {
                throw new TimeoutException(@"Get encryption key timed-out");
            }

            // SendwithAnswer returns null when no client is registered under the machine ID, which
            // gives the caller an empty key.
            if (ek == null) return "";
            var newKey = ek.NewKey;
            if (newKey == @"_CANCELLED_")
            {
                throw new EnterEncKeyCancelException(@"User has cancelled encryption / decryption.");
            }
            return newKey;
        }

        private string _machineID;
        private string _filepath;
        private int Action;
        /// <summary>
        /// Fixed for each instance, so repeated RequireNewKey calls on one object send the same
        /// session ID.
        /// </summary>
        private string _sesID = Guid.NewGuid().ToString();
    }
}
