/*
 * Runs the client side of a long-lived TCP notification channel. ConnectToProxy starts one
 * background loop that connects, sends a plain NOTIFY request line, and reads length-prefixed
 * protobuf BinaryMessage frames until the stream ends, fails or the system shuts down, then
 * reconnects after two seconds. Each incoming frame either completes a pending
 * SendMessageWithAnswer call, matched by session id through SyncAwaiter, or is dispatched by
 * command type to one of the public handler delegates. Outgoing commands use the same framing and
 * are written under one lock, sent directly, with a session id, or through a queue drained by a
 * single worker.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Threading;
using TALRORO.Common;
using ProtoBuf;
using TALRORO.Common.Util;

namespace DataContract
{
    public class NotifyClient
    {
        #region public properties

        public string RemoteClient
        {
            get;
            set;
        }

        /// <summary>
        /// Both wrap the current connection's stream and are replaced on each successful connect;
        /// before the first connect they are null, so a send throws inside its try and only reports
        /// through RemoteClosedHandler.
        /// </summary>
        public BinaryReader RemoteReader
        {
            get;
            set;
        }

        public BinaryWriter RemoteWriter
        {
            get;
            set;
        }

        #endregion public properties

        #region private properties

        private int port = 40960;
        /// <summary>
        /// All handlers run on the read loop thread, one frame at a time, so a slow handler delays
        /// every later frame; exceptions they throw are swallowed.
        /// </summary>
        public Action<DataContract.Command.TransferItem> NewTransferItemHandler;
        public Action<DataContract.Command.StopTransfer> StopTransferHandler;

        //Enter Encryption Key form
        public Action<DataContract.Command.EncryptionKeyMessage> EnterEncKeyHandler;

        //SMB Lock message
        public Action<DataContract.Command.LockUnlockMessage> LockUnlockMessageHandler;

        //Refresh Explorer Message
        public Action<DataContract.Command.RefreshExplorerMessage> RefreshExplorerMessageHandler;

        //Service Monitoring message
        public Action<DataContract.Command.ServiceMonitoringMessage> ServiceMonitoringMessageHandler;

        //Long Path handler
        public Action<DataContract.Command.LongPathMessage> LongPathMessageHandler;

        public Action RemoteClosedHandler;
        private TcpClient tcpClient;
        private bool initialized = false;
        /// <summary>
        /// Holds the ConcurrentQueue that SendMessageAsync creates lazily;
        /// Interlocked.CompareExchange installs it once, so racing first callers share one queue.
        /// </summary>
        private Object connMessageQueue = null;
        /// <summary>
        /// True while a queue worker is running; read without a lock as a fast path and rechecked
        /// under lock (this).
        /// </summary>
        private bool startSendingThread = false;
        private Object writeLocker = new Object();

        #endregion private properties

        #region public methods

        /// <summary>
        /// Starts the connection loop at most once per instance, with the initialized flag checked
        /// again under lock (this); later calls return at once and keep the first host. Every path
        /// returns true, even before any connection succeeds.
        /// </summary>
        public bool ConnectToProxy(string host = "127.0.0.1", int _port = 40960)
        {
            if (initialized)
            {
                return true;
            }
            port = _port;
            lock (this)
            {
                if (initialized)
                {
                    return true;
                }
                initialized = true;

                // The loop holds a thread pool thread for the life of the process. Each pass runs
                // one whole session in TryToConnect, which returns only when that session ends,
                // then pauses 2 seconds before reconnecting.
                ThreadPool.QueueUserWorkItem((obj) =>
                {
                    try
                    {
                        while (!WellaNoSystem.Instance.IsShuttingDown) //blocking
                        {
                            try
                            {
                                TryToConnect(host);
                                Thread.Sleep(2000);
                            }
                            catch (Exception ex)
                            {
                                LogUtil.LogError(ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex);
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// Opens a new client, enables keep-alive and sends the request line, then runs the read
        /// loop on this same thread. The finally closes the client whether the connect failed or
        /// the session ended.
        /// </summary>
        private void TryToConnect(string host)
        {
            tcpClient = new TcpClient();
            try
            {
                tcpClient.Connect(host, port);
                EnableKeepAlive(tcpClient.Client);
                // No reply to this line is read; the read loop starts decoding protobuf frames
                // right after it.
                string strSendMessage = "NOTIFY / HTTP/1.1\r\n\r\n";
                byte[] arrSendMessage = Encoding.UTF8.GetBytes(strSendMessage);
                NetworkStream remoteStream = tcpClient.GetStream();
                remoteStream.WriteTimeout = 5000;
                remoteStream.Write(arrSendMessage, 0, arrSendMessage.Length);
                RemoteReader = new BinaryReader(remoteStream);
                RemoteWriter = new BinaryWriter(remoteStream);
                StartReadMessage();
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            finally
            {
                CloseTCPCient();
            }
        }

        private void CloseTCPCient()
        {
            try
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                tcpClient = null;
            }
        }

        /// <summary>
        /// Wraps the command in a BinaryMessage without a session id and serializes it outside the
        /// lock, so only the write is held under writeLocker. A failed write is swallowed and
        /// reported only through RemoteClosedHandler.
        /// </summary>
        public void SendMessage<T>(T t) where T : DataContract.Command.CommandBase
        {
            BinaryMessage binBaseMessage = new BinaryMessage();
            binBaseMessage.Command = t;
            var byts = SerializeToArr<BinaryMessage>(binBaseMessage);
            try
            {
                // The async worker, direct sends and session sends share one stream; a frame is
                // written whole before the next one starts.
                lock (writeLocker)
                {
                    RemoteWriter.Write(byts);
                    RemoteWriter.Flush();
                }
            }
            catch (Exception)
            {
                if (this.RemoteClosedHandler != null)
                {
                    RemoteClosedHandler();
                }
            }
        }

        /// <summary>
        /// Blocks until a frame with the same session id arrives, and returns that frame's command.
        /// A timeout throws TimeoutException, and a timeout of zero or less waits forever. If the
        /// id is already being awaited, nothing is sent and null comes back, because the empty
        /// placeholder message has no command.
        /// </summary>
        public DataContract.Command.CommandBase SendMessageWithAnswer(DataContract.Command.CommandBase t, string sesID, int timeout)
        {
            SyncAwaiter sa = new SyncAwaiter();
            var msg = sa.Wait(sesID, timeout, () => SendMessageWithSession(t, sesID, timeout));
            if (msg == null)
            {
                return null;
            }
            return msg.Command;
        }

        /// <summary>
        /// Uses the same framing and locking as SendMessage, but stamps the session id so the read
        /// loop can route the peer's answer to the waiting SyncAwaiter.
        /// </summary>
        public void SendMessageWithSession(DataContract.Command.CommandBase t, string sesID, int timeout)
        {
            BinaryMessage binBaseMessage = new BinaryMessage();
            binBaseMessage.Command = t;
            binBaseMessage.SesID = sesID;
            var byts = SerializeToArr<BinaryMessage>(binBaseMessage);
            try
            {
                lock (writeLocker)
                {
                    RemoteWriter.Write(byts);
                    RemoteWriter.Flush();
                }
            }
            catch (Exception)
            {
                if (this.RemoteClosedHandler != null)
                {
                    RemoteClosedHandler();
                }
            }
        }

        /// <summary>
        /// Queues the command and returns at once. Only one worker drains the queue at a time, so
        /// commands leave in the order they were queued.
        /// </summary>
        public void SendMessageAsync<T>(T t) where T : DataContract.Command.CommandBase
        {
            if (connMessageQueue == null)
            {
                Interlocked.CompareExchange(ref connMessageQueue, new ConcurrentQueue<DataContract.Command.CommandBase>(), null);
            }
            (connMessageQueue as ConcurrentQueue<DataContract.Command.CommandBase>).Enqueue(t);
            if (!startSendingThread)
            {
                lock (this)
                {
                    if (!startSendingThread)
                    {
                        startSendingThread = true;
                        ThreadPool.QueueUserWorkItem((objTread) =>
                        {
                            try
                            {
                                ConcurrentQueue<DataContract.Command.CommandBase> msgList = connMessageQueue as ConcurrentQueue<DataContract.Command.CommandBase>;
                                bool resend;
                                do
                                {
                                    while (msgList.IsEmpty == false)
                                    {
                                        DataContract.Command.CommandBase tMsg;
                                        if (msgList.TryDequeue(out tMsg))
                                        {
                                            // SendMessage swallows write errors, so a command that
                                            // fails to send is dropped, not requeued.
                                            SendMessage(tMsg);
                                        }
                                    }
                                    startSendingThread = false;
                                    // A message enqueued after the empty check saw the flag still set and
                                    // started no worker, so the queue is looked at again once it is cleared.
                                    lock (this)
                                    {
                                        // The check also requires the flag to be still clear. If
                                        // another caller started a fresh worker in the gap, this
                                        // worker exits and leaves the queue to it.
                                        resend = !msgList.IsEmpty && !startSendingThread;
                                        if (resend)
                                        {
                                            startSendingThread = true;
                                        }
                                    }
                                }
                                while (resend);
                            }
                            catch (Exception ex)
                            {
                                LogUtil.LogError(ex);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Adds a 4-byte fixed length prefix ahead of the protobuf body, matching the reader's
        /// PrefixStyle.Fixed32; a 20-byte body becomes a 24-byte array.
        /// </summary>
        private Byte[] SerializeToArr<T>(T t)
        {
            Byte[] bytsToWrite = null;
            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.SerializeWithLengthPrefix<T>(ms, t, PrefixStyle.Fixed32);
                ms.Seek(0, SeekOrigin.Begin);
                bytsToWrite = new Byte[ms.Length];
                ms.Read(bytsToWrite, 0, bytsToWrite.Length);
            }
            return bytsToWrite;
        }

        /// <summary>
        /// True only if the client exists, reports Connected, and the system's TCP table lists this
        /// exact endpoint pair as Established.
        /// </summary>
        public bool isConnected()
        {
            return (tcpClient != null && tcpClient.Connected && tcpClient.SocketConnected());
        }

        /// <summary>
        /// The 12-byte block holds three unsigned 32-bit values: the on flag, the idle time before
        /// the first probe, and the probe interval. With the defaults, the first probe goes out
        /// after 30 s of silence and repeats every 10 s. If IOControl throws, only the plain
        /// keep-alive option is set, and any error there is ignored.
        /// </summary>
        public static void EnableKeepAlive(Socket socket, int keepAliveTimeMs = 30000, int keepAliveIntervalMs = 10000)
        {
            if (socket == null) return;

            try
            {
                //if any data received , the count of no data begins from 0
                // send keep alibe Yes/No, keep alive count, interval 
                byte[] keepValues = new byte[3 * 4];
                BitConverter.GetBytes((uint)1).CopyTo(keepValues, 0);
                BitConverter.GetBytes((uint)keepAliveTimeMs).CopyTo(keepValues, 4);
                BitConverter.GetBytes((uint)keepAliveIntervalMs).CopyTo(keepValues, 8);

                // The below call is called Socket.IOControl Method (Int32, Byte[], Byte[]) , but accepts an enum that is cross-platform compatible.
                socket.IOControl(IOControlCode.KeepAliveValues, keepValues, null);
            }
            catch
            {
                // Fall-back to .NET abstraction (not accounting for intervals)
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                }
                catch
                {
                    // Socket was probably closed, ignore
                }
            }
        }

        /// <summary>
        /// Closes the client and the reader's stream, which ends a blocked read in
        /// StartReadMessage; the connection loop then reconnects after its pause unless shutting
        /// down.
        /// </summary>
        public void Close()
        {
            CloseTCPCient();
            try
            {
                if (this.RemoteReader != null)
                {
                    this.RemoteReader.BaseStream.Close();
                    this.RemoteReader = null;
                }
            }
            catch
            {
            }
        }

        private DataContract.Command.CommandBase ParseResult(string msgType, Byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(data, 0, data.Length);
                ms.Seek(0, SeekOrigin.Begin);
                return Serializer.DeserializeWithLengthPrefix<DataContract.Command.CommandBase>(ms, PrefixStyle.Fixed32);
            }
        }

        /// <summary>
        /// Reads frames from the current stream until end of stream, a read error or shutdown. It
        /// runs on the connection loop's thread, so no reconnect starts until it returns.
        /// </summary>
        public void StartReadMessage()
        {
            // At 1,800,000 ms, a peer silent for over 30 minutes makes the read throw, which ends
            // this session and leads to a reconnect.
            try
            {
                // 30min should be sufficient
                RemoteReader.BaseStream.ReadTimeout = 1800000;
            }
            catch { }

            while (!WellaNoSystem.Instance.IsShuttingDown)
            {
                try
                {
                    BinaryMessage binBaseMessage = ProtoBuf.Serializer.DeserializeWithLengthPrefix<BinaryMessage>(this.RemoteReader.BaseStream, PrefixStyle.Fixed32);
                    if (binBaseMessage == null)
                    {
                        // remote closed the connection (EOF) — exit the loop
                        LogUtil.LogInfo("NotifyClient ===> StartReadMessage/remote closed the connection (EOF).");
                        break;
                    }

                    // A reply to a pending SendMessageWithAnswer goes to its waiter and skips
                    // dispatch; a frame whose session id nobody awaits is dispatched like any
                    // other.
                    if (!string.IsNullOrEmpty(binBaseMessage.SesID) && SyncAwaiter.Reply(binBaseMessage))
                    {
                        continue;
                    }

                    if (binBaseMessage.Command != null)
                    {
                        var cmd = binBaseMessage.Command;
                        cmd.Setup(binBaseMessage, this);

                        // The type checks run in order, so each command reaches at most one
                        // handler. With no handler set, the command is dropped silently; a handler
                        // exception is swallowed, so one bad message does not end the session.
                        try
                        {
                            if (cmd is DataContract.Command.TransferItem)
                            {
                                if (NewTransferItemHandler != null)
                                {
                                    NewTransferItemHandler((cmd as DataContract.Command.TransferItem));
                                }
                            }
                            else if (cmd is DataContract.Command.StopTransfer)
                            {
                                if (StopTransferHandler != null)
                                {
                                    StopTransferHandler((cmd as DataContract.Command.StopTransfer));
                                }
                            }
                            else if (cmd is DataContract.Command.EncryptionKeyMessage)
                            {
                                if (EnterEncKeyHandler != null)
                                {
                                    EnterEncKeyHandler((cmd as DataContract.Command.EncryptionKeyMessage));
                                }
                            }
                            else if (cmd is DataContract.Command.LockUnlockMessage)
                            {
                                if (LockUnlockMessageHandler != null)
                                {
                                    LockUnlockMessageHandler((cmd as DataContract.Command.LockUnlockMessage));
                                }
                            }
                            else if (cmd is DataContract.Command.RefreshExplorerMessage)
                            {
                                if (RefreshExplorerMessageHandler != null)
                                {
                                    RefreshExplorerMessageHandler((cmd as DataContract.Command.RefreshExplorerMessage));
                                }
                            }
                            else if (cmd is DataContract.Command.ServiceMonitoringMessage)
                            {
                                if (ServiceMonitoringMessageHandler != null)
                                {
                                    ServiceMonitoringMessageHandler((cmd as DataContract.Command.ServiceMonitoringMessage));
                                }
                            }
                            else if (cmd is DataContract.Command.LongPathMessage)
                            {
                                if (LongPathMessageHandler != null)
                                {
                                    LongPathMessageHandler((cmd as DataContract.Command.LongPathMessage));
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Yield immediately if the service is shutting down
                    if (WellaNoSystem.Instance.IsShuttingDown)
                    {
                        break;
                    }

                    // Timeouts, resets and malformed frames are all logged as a lost connection
                    // and end the session; TryToConnect then closes the client and the outer loop
                    // reconnects.
                    LogUtil.LogInfo("NotifyClient ===> StartReadMessage/connection lost: " + ex.GetType().Name + " " + ex.Message);
                    break;
                }
            }
        }

        #endregion private methods
    }

    /// <summary>
    /// Matches replies to blocking requests by session id in one static map shared by all
    /// NotifyClient instances, so an id can have only one waiter at a time.
    /// </summary>
    internal class SyncAwaiter
    {
        private static ConcurrentDictionary<string, SyncAwaiter> dictWaiters = new ConcurrentDictionary<string, SyncAwaiter>();

        public SyncAwaiter()
        {
            mre = new ManualResetEvent(false);
        }

        /// <summary>
        /// Stores the frame on the registered awaiter and signals it, returning true so the read
        /// loop skips dispatch. It returns false when no one waits, including after a timeout has
        /// removed the entry.
        /// </summary>
        public static bool Reply(BinaryMessage t)
        {
            if (string.IsNullOrEmpty(t.SesID))
            {
                return false;
            }

            SyncAwaiter sa = null;
            if (dictWaiters.TryGetValue(t.SesID, out sa))
            {
                sa.result = t;
                sa.mre.Set();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Registers before invoking send, so a reply arriving before WaitOne is still kept and the
        /// event stays set. The timeout is in milliseconds, and the entry is removed before a
        /// timeout throws. A duplicate id sends nothing and returns an empty BinaryMessage at once.
        /// </summary>
        public BinaryMessage Wait(string sesID, int timtout, Action send = null)
        {
            if (dictWaiters.TryAdd(sesID, this))
            {
                send?.Invoke();
                var ret = mre.WaitOne(timtout > 0 ? timtout : Timeout.Infinite);
                SyncAwaiter deleted = null;
                dictWaiters.TryRemove(sesID, out deleted);
                if (!ret)
                {
                    throw new TimeoutException("Waitting for an answer timedout.");
                }
                return result;
            }
            else
            {
                return new BinaryMessage();
            }
        }

        private ManualResetEvent mre
        {
            get;
            set;
        }

        private BinaryMessage result;
    }

    public static class LoadExtensions
    {
        /// <summary>
        /// Looks up this client's exact local and remote endpoint pair in the system's active TCP
        /// connections. A missing entry counts as Unknown and returns false.
        /// </summary>
        public static bool SocketConnected(this TcpClient tcpClient)
        {
            var conn = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .FirstOrDefault(x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint)
                                     && x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint));
            System.Net.NetworkInformation.TcpState stateOfConnection = conn != null ? conn.State : System.Net.NetworkInformation.TcpState.Unknown;

            return stateOfConnection == System.Net.NetworkInformation.TcpState.Established;//local is connected !!
        }
    }
}
