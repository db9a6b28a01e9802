/*
 * CPLLCWSServer against a real WebSocket client over a loopback TCP transport, and PCQueue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test gets a fresh server, a loopback listener on a free port and one WebSocket client.
    /// Server callbacks become lines in events, read in order by next.
    /// </summary>
    public class SupportTests : IDisposable
    {
        readonly CPLLCWSServer server = new CPLLCWSServer();
        readonly BlockingCollection<string> events = new BlockingCollection<string>();
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly ClientWebSocket client = new ClientWebSocket();
        /// <summary>
        /// lost is released each time a transport loop ends, so a test can wait for a socket to be
        /// gone.
        /// </summary>
        readonly SemaphoreSlim lost = new SemaphoreSlim(0);

        public SupportTests()
        {
            server.onOpened = (id, path, protocol) => events.Add("opened " + id + " " + path);
            server.onMessage = (id, text) => events.Add("message " + text);
            server.onBytes = (id, bytes) => events.Add("bytes " + BitConverter.ToString(bytes));
            server.onClosed = (id, why) => events.Add("closed " + id);
            listener.Start();
            // One TCP connection is accepted in the background for the client. A test that needs a
            // second one starts another transport.
            Task.Run(() => transport(listener.AcceptTcpClient()));
        }

        public void Dispose()
        {
            client.Dispose();
            server.Dispose();
            listener.Stop();
        }

        /// <summary>
        /// Feeds the socket's bytes into the server, as a driver's TCP transport does.
        /// </summary>
        void transport(TcpClient socket)
        {
            NetworkStream stream = socket.GetStream();
            // Every connection is registered under the same id, c1. The server writes through the
            // send callback, which returns true, and closes through the close callback.
            server.accepted("c1", bytes => { stream.Write(bytes, 0, bytes.Length); return true; }, () => socket.Close());
            byte[] buffer = new byte[4096];
            int read;
            try
            {
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Only the bytes read are passed on; buffer[..read] copies that slice into a
                    // new array.
                    server.received("c1", buffer[..read]);
                }
            }
            catch (Exception)
            {
            }
            // closed is called whether the stream ended or the read threw, and lost is signalled
            // after it.
            server.closed("c1");
            lost.Release();
        }

        string next()
        {
            string item;
            // The test fails if no event arrives within 5 seconds.
            Assert.True(events.TryTake(out item, 5000), "an event arrives");
            return item;
        }

        async Task open()
        {
            await client.ConnectAsync(new Uri("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/chat"), CancellationToken.None);
            // The handshake ends with onOpened, which carries the request path.
            Assert.Equal("opened c1 /chat", next());
        }

        [Fact]
        public async Task TextAndBytesGoBothWaysAndAClientCloseIsReportedOnce()
        {
            await open();

            await client.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None);
            Assert.Equal("message hello", next());
            await client.SendAsync(new byte[] { 1, 2, 3 }, WebSocketMessageType.Binary, true, CancellationToken.None);
            Assert.Equal("bytes 01-02-03", next());

            Assert.True(server.Send("c1", "world"));
            byte[] buffer = new byte[64];
            WebSocketReceiveResult result = await client.ReceiveAsync(buffer, CancellationToken.None);
            Assert.Equal("world", Encoding.UTF8.GetString(buffer, 0, result.Count));

            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            // A client close raises closed once. The 500 ms wait that follows shows no second
            // event, and the connection has left server.connections.
            Assert.Equal("closed c1", next());
            Assert.False(events.TryTake(out _, 500));
            Assert.Empty(server.connections);
        }

        [Fact]
        public async Task AServerCloseReachesTheClientAndIsReportedOnce()
        {
            await open();

            // A server-side Close reports closed itself and sends the client a NormalClosure
            // frame. Send to c1 returns false afterwards.
            server.Close("c1");

            Assert.Equal("closed c1", next());
            WebSocketReceiveResult result = await client.ReceiveAsync(new byte[16], CancellationToken.None);
            Assert.Equal(WebSocketMessageType.Close, result.MessageType);
            Assert.Equal(WebSocketCloseStatus.NormalClosure, result.CloseStatus);
            Assert.False(events.TryTake(out _, 500));
            Assert.False(server.Send("c1", "late"));
        }

        [Fact]
        public async Task TheLateLossOfAReplacedSocketLeavesTheReconnectUnderItsIdOpen()
        {
            await open();
            // A second accept is needed for the reconnect, which transport registers under c1
            // again.
            _ = Task.Run(() => transport(listener.AcceptTcpClient()));
            using (ClientWebSocket again = new ClientWebSocket())
            {
                await again.ConnectAsync(new Uri("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/chat"), CancellationToken.None);
                // Reusing the id closes the old connection first, then opens the new one.
                Assert.Equal("closed c1", next());
                Assert.Equal("opened c1 /chat", next());

                // Aborting the old client ends its transport loop, which calls closed for c1 late;
                // lost confirms that this happened.
                client.Abort();
                Assert.True(lost.Wait(5000), "the old socket's loss is reported");

                // That late closed raises no event and leaves the new connection in place, which
                // still receives a Send.
                Assert.False(events.TryTake(out _, 200));
                Assert.True(server.Send("c1", "still here"));
                byte[] buffer = new byte[64];
                WebSocketReceiveResult result = await again.ReceiveAsync(buffer, CancellationToken.None);
                Assert.Equal("still here", Encoding.UTF8.GetString(buffer, 0, result.Count));
            }
        }
    }

    public class PollingTests
    {
        [Fact]
        public void ReleaseStopsOnlyThePollersOfThatScope()
        {
            object mine = new object();
            int minePolls = 0;
            int otherPolls = 0;
            // With ambient set to mine, first belongs to that scope. Setting it back to null
            // before other is built keeps other out of it.
            SOLNOTECPolling.ambient = mine;
            SOLNOTECPolling first = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref minePolls) };
            SOLNOTECPolling.ambient = null;
            using (SOLNOTECPolling other = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref otherPolls) })
            {
                first.Start(1);
                other.Start(1);
                Host.WaitFor(() => Volatile.Read(ref minePolls) > 0 && Volatile.Read(ref otherPolls) > 0);

                // release(mine) stops first only.
                SOLNOTECPolling.release(mine);
                int polled = Volatile.Read(ref minePolls);
                int before = Volatile.Read(ref otherPolls);
                // other ticks twice more while first's count stays where it was at release.
                Host.WaitFor(() => Volatile.Read(ref otherPolls) > before + 1);

                Assert.Equal(polled, Volatile.Read(ref minePolls));
            }
        }
    }

    public class PCQueueTests
    {
        [Fact]
        public void ItemsArriveInOrderOnTheWorkerAndStopDrainsTheRest()
        {
            List<int> seen = new List<int>();
            HashSet<int> threads = new HashSet<int>();
            ManualResetEventSlim gate = new ManualResetEventSlim(false);
            using (PCQueue<int> queue = new PCQueue<int>("test"))
            {
                // The handler blocks on gate, so all five items are enqueued before any of them is
                // handled.
                queue.onDequeued = item => { gate.Wait(); seen.Add(item); threads.Add(Environment.CurrentManagedThreadId); };
                for (int n = 1; n <= 5; n++) queue.Enqueue(n);

                gate.Set();
                // By the end of the using block all five were handled in order, on a thread other
                // than the test's, and TryEnqueue refuses once the queue is stopped.
                queue.Stop();

                Assert.False(queue.TryEnqueue(6));
            }

            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, seen);
            Assert.DoesNotContain(Environment.CurrentManagedThreadId, threads);
        }

        [Fact]
        public void DisposeWhileTheWorkerIsBusyStillDrainsTheRest()
        {
            ConcurrentQueue<int> seen = new ConcurrentQueue<int>();
            ManualResetEventSlim gate = new ManualResetEventSlim(false);
            PCQueue<int> queue = new PCQueue<int>("test");
            queue.onDequeued = item => { gate.Wait(); seen.Enqueue(item); };
            for (int n = 1; n <= 3; n++) queue.Enqueue(n);

            // Stop(false) and Dispose both return while the handler is still blocked, since gate
            // is only set after them. All three items are still handled afterwards.
            queue.Stop(false);
            queue.Dispose();
            gate.Set();

            Host.WaitFor(() => seen.Count == 3);
            Assert.Equal(new[] { 1, 2, 3 }, seen);
        }
    }
}
