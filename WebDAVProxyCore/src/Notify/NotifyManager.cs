/*
 * Keeps the process's notify clients and routes commands and transfer-stop requests between them
 * and the transfer code. Clients are held in two ways. Register adds them to a list that Send and
 * SendAsync broadcast to. RegisterWithSSID keeps one client per session ID for targeted messages
 * and request/answer calls. Both registrations pass a client's stop-transfer event to a handler
 * looked up by transfer ID in a shared table, which RegisterStopTransferHandler fills.
 * UpdateProgress, SendNotification and SendErrorNotification build TransferItem messages and send
 * them to a single session ID.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using DataContract;
using DataContract.Command;
using WebDAVProxyCore.Util;
using TALRORO.Common.Util;
using System.Net.NetworkInformation;
using DriveSqliteClient.Database;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;

namespace WebDAVProxyCore.Notify
{
    public class NotifyManager
    {
        /// <summary>
        /// Created lazily by Instance under locker.
        /// </summary>
        private static NotifyManager notifyManager = null;
        /// <summary>
        /// Broadcast list. Every access locks on the list itself, because List is not thread-safe
        /// and a client's close handler may remove entries while other threads read it.
        /// </summary>
        private List<NotifyClient> subscriber = new List<NotifyClient>();
        /// <summary>
        /// Holds at most one client per session ID; a newer registration for the same ID replaces
        /// the older one.
        /// </summary>
        private ConcurrentDictionary<string, NotifyClient> subscriberDic = new ConcurrentDictionary<string, NotifyClient>();
        /// <summary>
        /// Maps a transfer ID to the callback that stops that transfer. Both registration paths,
        /// InvokeStopHandler and StopAllTransfers share it.
        /// </summary>
        private ConcurrentDictionary<string, Action<StopTransfer>> stopTransferHander = new ConcurrentDictionary<string, Action<StopTransfer>>();
        private static object locker = new object();

        public NotifyManager()
        {
           
        }

        public static NotifyManager Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both saw null from creating two instances.
                if(notifyManager == null) 
                {
                    lock (locker)
                    {
                        if(notifyManager == null)
                        {
                            notifyManager = new NotifyManager();
                        }
                    }
                }
                return notifyManager;
            }
        }

        public void Register(NotifyClient client)
        {
            try
            {
                lock (subscriber)
                {
                    subscriber.Add(client);
                }
                // Removes the client when its remote side closes, so later broadcasts skip it.
                client.RemoteClosedHandler += () =>
                {
                    lock (subscriber)
                    {
                        subscriber.Remove(client);
                    }
                };
                // A stop request from this client goes on only if a transfer registered a handler
                // under its TransferItemID; otherwise it is dropped.
                client.StopTransferHandler += (StopTransfer stopTransfer) => {
                    string transID = stopTransfer.TransferItemID;
                    if (stopTransferHander.TryGetValue(transID, out var stopHandler) && stopHandler != null) {
                        stopHandler(stopTransfer);
                    }
                };
            }
            catch (Exception e)
            {
                LogUtil.LogError(@"NotifyManager/Register: " + e.Message + @"---" + e.StackTrace);
            }
        }

        public void RegisterWithSSID(string ssid, NotifyClient client)
        {
            try
            {
                // The entry is removed only if this client is still the one mapped to the ID. When
                // an older, replaced client closes, it therefore does not remove its newer
                // successor.
                client.RemoteClosedHandler += () =>
                {
                    lock (this)
                    {
                        if (subscriberDic.TryGetValue(ssid, out NotifyClient current) && current == client)
                        {
                            subscriberDic.TryRemove(ssid, out _);
                        }
                    }
                    LogUtil.LogInfo(@"Target SSID:" + ssid + " is removed.");
                };

                client.StopTransferHandler += (StopTransfer stopTransfer) =>
                {
                    string transID = stopTransfer.TransferItemID;
                    if (stopTransferHander.TryGetValue(transID, out var stopHandler) && stopHandler != null) {
                        stopHandler(stopTransfer);
                    }
                };
                // The check and replace run under the same lock as the close handler's check and
                // remove, so a close and a re-registration for one ID cannot interleave. Either
                // branch ends with this client stored.
                lock (this)
                {
                    if (!subscriberDic.TryGetValue(ssid, out NotifyClient nc))
                    {
                        subscriberDic.TryAdd(ssid, client);
                        LogUtil.LogInfo($"New NotifyClient is added {client}, ssid={ssid}");
                    }
                    else
                    {
                        subscriberDic[ssid] = client;
                        LogUtil.LogInfo($"NotifyClient is update to {client}, ssid={ssid}");
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.LogError(@"NotifyManager/Register: " + e.Message + @"---" + e.StackTrace);
            }
        }

        /// <summary>
        /// Looks up the exact key, while SendAsyncWithSSID compares without case. An ID that
        /// differs only in case therefore reaches the client there but returns null here.
        /// </summary>
        public CommandBase SendwithAnswer(CommandBase command, string ssID, int timeout)
        {
            if (subscriberDic.TryGetValue(ssID, out NotifyClient nc))
            {
                return nc.SendMessageWithAnswer(command, command.SesID, timeout);
            }
            LogUtil.LogError(@"NotifyManager, ssID-notifyClient is null, ssID=" + ssID);
            return null;
        }

        /// <summary>
        /// Copies the list under its lock, so sending happens outside the lock and a client removed
        /// during the loop still gets the current message.
        /// </summary>
        private NotifyClient[] SnapshotSubscribers()
        {
            lock (subscriber)
            {
                return subscriber.ToArray();
            }
        }

        public void Send(CommandBase command)
        {
            // Nothing is caught here, so an exception from a client reaches the caller and the
            // remaining clients in the snapshot are not sent to.
            foreach (var nc in SnapshotSubscribers())
            {
                nc.SendMessage(command);
            }
        }

        public void SendAsync(CommandBase command)
        {
            // The catch is outside the loop, so an exception from one client is logged and the
            // later clients in the snapshot get nothing.
            try
            {
                foreach (var nc in SnapshotSubscribers())
                {
                    nc.SendMessageAsync(command);
                }
            }
            catch (Exception e)
            {
                LogUtil.LogError(@"NotifyManager/SendAsync: " + e.Message + @"---" + e.StackTrace);
            }
        }

        public void SendAsyncWithSSID(string ssid, CommandBase command)
        {
            try
            {
                foreach (var pair in subscriberDic)
                {
                    // Every key that matches without case is sent to. If IDs that differ only by
                    // case are registered, each of their clients gets the command.
                    if (string.Compare(pair.Key, ssid, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        NotifyClient nc = pair.Value;
                        nc.SendMessageAsync(command);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.LogError(@"NotifyManager ===> SendAsyncWithSSID: " + e.Message + @"---" + e.StackTrace);
            }
        }

        public void RegisterStopTransferHandler(string transferID, Action<StopTransfer> actStopHandler)
        {
            // TryAdd keeps the first handler when the transfer ID is already present. A new
            // handler is ignored until UnregisterStopTransferHandler removes the old one.
            stopTransferHander.TryAdd(transferID, actStopHandler);
        }

        public void UnregisterStopTransferHandler(string transferID)
        {
            stopTransferHander.TryRemove(transferID, out _);
        }

        /// <summary>
        /// Invokes the stop transfer handler for a specific transfer ID if one is registered
        /// </summary>
        /// <param name="transferID">The transfer ID to stop</param>
        /// <returns>True if a handler was found and invoked, false otherwise</returns>
        public bool InvokeStopHandler(string transferID)
        {
            // Null or empty IDs return false before the lookup, since ConcurrentDictionary throws
            // on a null key.
            if (string.IsNullOrEmpty(transferID))
                return false;

            if (stopTransferHander.TryGetValue(transferID, out var stopHandler) && stopHandler != null)
            {
                try
                {
                    var stopTransfer = new StopTransfer
                    {
                        TransferItemID = transferID,
                        TransStopAct = StopAction.TransferCancel
                    };
                    stopHandler(stopTransfer);
                    return true;
                }
                catch (Exception ex)
                {
                    LogUtil.LogError($"InvokeStopHandler failed for transferID={transferID}: {ex.Message}---{ex.StackTrace}");
                }
            }
            return false;
        }

        /// <summary>
        /// Invokes the stop transfer handler for ALL registered transfers.
        /// </summary>
        public int StopAllTransfers()
        {
            int count = 0;
            // Enumerating a ConcurrentDictionary does not throw if handlers register or unregister
            // meanwhile, but this loop may or may not see those changes.
            foreach (var pair in stopTransferHander)
            {
                try
                {
                    var stopTransfer = new StopTransfer
                    {
                        TransferItemID = pair.Key,
                        TransStopAct = StopAction.TransferCancel
                    };
                    // A null handler is skipped but still counted, so the count is the number of
                    // entries whose invoke did not throw.
                    pair.Value?.Invoke(stopTransfer);
                    count++;
                }
                catch (Exception ex)
                {
                    LogUtil.LogError($"StopAllTransfers failed for transferID={pair.Key}: {ex.Message}---{ex.StackTrace}");
                }
            }
            if (count > 0)
            {
                LogUtil.LogInfo($"StopAllTransfers invoked {count} stop handler(s)");
            }
            return count;
        }

        public void UpdateProgress(Progress progress, string winSSID, string filepath, string uploadID)
        {
            // Items with no known total size send nothing.
            if(progress.TotalSize == 0)return;
            TransferItem transferItem = new TransferItem();
            transferItem.Action = TransferAction.File;
            transferItem.Status = (int)TransferStatus.TransferInProgress;
            transferItem.TransferItemID = uploadID;
            transferItem.ObjSize = progress.TotalSize;
            transferItem.ObjDoneSize = progress.Done;
            transferItem.ObjPath = filepath;
            if (progress.TotalSize == 0)
            {
                transferItem.Precentage = 100;
            }
            else
            {
                // Done over total gives the fraction sent. For example, 250 of 1000 bytes is 0.25,
                // which StringUtil.StrToDouble converts and which is scaled to 25 percent if the
                // conversion keeps the value.
                transferItem.Precentage = StringUtil.StrToDouble(progress.Done * 1.0 / progress.TotalSize) * 100;
            }
            transferItem.Speed = progress.GetSpeed("");
            transferItem.Message = progress.Message;
            transferItem.RemainingTime = progress.GetRemainingTime();
            transferItem.TransferTime = progress.LastSendTime;
            // Goes through SendAsyncWithSSID, so only clients registered under winSSID receive
            // progress, not the broadcast list.
            Instance.SendAsyncWithSSID(winSSID, transferItem);
        }
                
        public void SendNotification(TransferAction action, double precentage, string actionID, string filepath, string message, string winSSID)
        {
            TransferItem transferItem = new TransferItem();
            transferItem.Action = action;
            transferItem.Status = (int)TransferStatus.TransferInProgress;
            transferItem.TransferItemID = actionID;
            transferItem.ObjSize = 0;
            transferItem.ObjDoneSize = 0;
            transferItem.ObjPath = filepath;
            transferItem.Precentage = precentage;
            transferItem.Speed = "";
            // An empty or null message leaves the TransferItem's own default Message in place.
            if(!string.IsNullOrEmpty(message)) transferItem.Message = message;
            Instance.SendAsyncWithSSID(winSSID, transferItem);
        }

        /// <summary>
        /// Send async error notification to the sender
        /// </summary>
        public void SendErrorNotification(TransferAction action, string titile, string errorInDetail, string winSSID)
        {
            TransferItem transferItem = new TransferItem();
            transferItem.Action = action;
            transferItem.Status = (int)TransferStatus.TransferInProgress;
            // Error notices have no transfer of their own, so each one gets a generated random ID.
            // The title goes in ObjName, the detail in Message, and the percentage is fixed at
            // 100.
            transferItem.TransferItemID = StringUtil.GetRandomString(1000);
            transferItem.ObjSize = 0;
            transferItem.ObjDoneSize = 0;
            transferItem.ObjPath = "";
            transferItem.ObjName = titile;
            transferItem.Precentage = 100;
            transferItem.Speed = "";
            transferItem.Message = errorInDetail;
            Instance.SendAsyncWithSSID(winSSID, transferItem);
        }
    }
}
