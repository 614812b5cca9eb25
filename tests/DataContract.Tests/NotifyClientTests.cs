/*
 * Runs a service-side and an app-side NotifyClient over a real loopback TCP connection and checks
 * that each typed command reaches the matching handler in either direction. Each test opens a
 * listener on a free port and lets the app connect. AcceptNotify then consumes the NOTIFY request
 * head and wraps the accepted socket as the service's client. The last test swaps the app for a
 * raw socket, so it can read the length-prefixed protobuf frames itself and answer a request by
 * its session ID.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DataContract;
using DataContract.Command;
using ProtoBuf;
using Xunit;

namespace DataContract.Tests
{
    /// <summary>
    /// The service side is a TcpListener on loopback that takes the NOTIFY request line and wraps the
    /// connection in a NotifyClient, as the service's HTTP server does.
    /// </summary>
    public class NotifyClientTests
    {
        /// <summary>
        /// Upper bound for every wait on a handler or a reply, so a broken exchange fails the test
        /// instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        private static NotifyClient AcceptNotify(TcpListener listener)
        {
            TcpClient tcp = listener.AcceptTcpClient();
            NetworkStream stream = tcp.GetStream();
            var head = new StringBuilder();
            // Reads one byte at a time up to the blank line that ends the request head, so no byte
            // of the first framed message is taken before the BinaryReader wraps the stream.
            while (!head.ToString().EndsWith("\r\n\r\n"))
                head.Append((char)stream.ReadByte());
            Assert.StartsWith("NOTIFY / HTTP/1.1", head.ToString());
            return new NotifyClient { RemoteReader = new BinaryReader(stream), RemoteWriter = new BinaryWriter(stream) };
        }

        [Fact]
        public void ServiceAndApp_ExchangeMessagesBothWays()
        {
            // Port 0 lets the OS pick a free port, and LocalEndpoint reports it once Start has
            // run.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var toApp = new TaskCompletionSource<TransferItem>();
                var app = new NotifyClient { NewTransferItemHandler = item => toApp.TrySetResult(item) };
                app.ConnectToProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);

                NotifyClient service = AcceptNotify(listener);
                var toService = new TaskCompletionSource<StopTransfer>();
                service.StopTransferHandler = stop => toService.TrySetResult(stop);
                // The service's read loop blocks, so it runs on a background thread that cannot
                // keep the test process alive.
                new Thread(service.StartReadMessage) { IsBackground = true }.Start();

                // The explicit CommandBase type argument sends the item as its base type, yet the
                // app must still get a TransferItem back to reach NewTransferItemHandler.
                service.SendMessageAsync<CommandBase>(new TransferItem
                {
                    TransferItemID = "t1", Action = TransferAction.MessageBox,
                    Status = TransferStatus.TransferInProgress, Message = "hello"
                });
                Assert.True(toApp.Task.Wait(Wait));
                TransferItem got = toApp.Task.Result;
                Assert.Equal(("t1", TransferAction.MessageBox, TransferStatus.TransferInProgress, "hello"),
                    (got.TransferItemID, got.Action, got.Status, got.Message));
                // The received command is expected to carry the NotifyClient it arrived on.
                Assert.Same(app, got.NotifyClient);

                app.SendMessage(new StopTransfer { TransferItemID = "t1", TransStopAct = StopAction.TransferCancel });
                Assert.True(toService.Task.Wait(Wait));
                Assert.Equal(StopAction.TransferCancel, toService.Task.Result.TransStopAct);
                Assert.Same(service, toService.Task.Result.NotifyClient);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SendMessageAsync_SendsMessagesOfDifferentCommandTypes()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var item = new TaskCompletionSource<TransferItem>();
                var stop = new TaskCompletionSource<StopTransfer>();
                var app = new NotifyClient { NewTransferItemHandler = t => item.TrySetResult(t), StopTransferHandler = s => stop.TrySetResult(s) };
                app.ConnectToProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                NotifyClient service = AcceptNotify(listener);

                service.SendMessageAsync(new TransferItem { TransferItemID = "t1" });
                service.SendMessageAsync(new StopTransfer { TransferItemID = "t1" });

                Assert.True(item.Task.Wait(Wait));
                Assert.True(stop.Task.Wait(Wait));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SendMessageWithAnswer_TimesOutOrWaitsForTheReplyWithItsSession()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // The desktop app's end: it reads the request frames and answers with their SesID.
                var appTcp = new TcpClient();
                appTcp.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                NetworkStream appStream = appTcp.GetStream();
                byte[] hello = Encoding.ASCII.GetBytes("NOTIFY / HTTP/1.1\r\n\r\n");
                appStream.Write(hello, 0, hello.Length);
                // This NotifyClient only writes the reply; everything the service sends is read
                // straight from appStream below.
                var app = new NotifyClient { RemoteWriter = new BinaryWriter(appStream) };

                NotifyClient service = AcceptNotify(listener);
                new Thread(service.StartReadMessage) { IsBackground = true }.Start();

                var ask = new EncryptionKeyMessage { FileName = "a.txt" };
                // With a 300 ms limit and no reply, TimeoutException is thrown, but the request
                // has already gone out, as the next line reads its frame.
                Assert.Throws<TimeoutException>(() => service.SendMessageWithAnswer(ask, "s1", 300));
                // Each frame is a Fixed32 length prefix followed by a protobuf BinaryMessage; this
                // s1 frame must be consumed so that the next read gets the s2 request.
                Assert.Equal("s1", Serializer.DeserializeWithLengthPrefix<BinaryMessage>(appStream, PrefixStyle.Fixed32).SesID);

                // Timeout 0 waits as long as the user takes.
                var answer = Task.Run(() => service.SendMessageWithAnswer(ask, "s2", 0));
                BinaryMessage request = Serializer.DeserializeWithLengthPrefix<BinaryMessage>(appStream, PrefixStyle.Fixed32);
                Assert.Equal("a.txt", ((EncryptionKeyMessage)request.Command).FileName);
                // After 300 ms, which is as long as the limit that threw above, the call with
                // timeout 0 must still be pending.
                Thread.Sleep(300);
                Assert.False(answer.IsCompleted);
                // The reply reuses the request's SesID, which is how the waiting call takes it as
                // its answer.
                app.SendMessageWithSession(new EncryptionKeyMessage { FileName = "a.txt", NewKey = "k3y" }, request.SesID, 0);

                Assert.True(answer.Wait(Wait));
                Assert.Equal("k3y", ((EncryptionKeyMessage)answer.Result).NewKey);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
