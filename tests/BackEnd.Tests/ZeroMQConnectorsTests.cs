/*
 * Tests the ZeroMQ connector pairs (receiver and sender, server and client, publisher and
 * subscriber), each on a new loopback tcp address. Order and Receipt implement both the command
 * and the request-response interfaces, and the static constructor registers them under id 1 for
 * each interface. Taken and Arrived are static and shared by the tests. Most tests build another
 * endpoint on the same address after disposing the pair, so a throw there fails the test.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MessageShark;
using Phoenix.ZeroMQConnectors;
using Xunit;

namespace BackEnd.Tests
{
    public class Order : IZeroMQCommand, IZeroMQRequest
    {
        public string Key { get; set; }
        public bool IsAsync { get; set; }
        public ZeroPatternType Pattern { get; set; }
        public string Text { get; set; }
    }

    public class Receipt : IZeroMQCommandReply, IZeroMQResponse
    {
        public string Text { get; set; }
    }

    public class Tick : IZeroMQMessage
    {
        public string Name { get; set; }
        public bool IsSync { get; set; }
    }

    public class ZeroMQConnectorsTests
    {
        static readonly List<string> Taken = new List<string>();
        static readonly AutoResetEvent Arrived = new AutoResetEvent(false);

        static ZeroMQConnectorsTests()
        {
            MessageSharkSerializer.RegisterTypeFor<IZeroMQCommand>(typeof(Order), 1);
            MessageSharkSerializer.RegisterTypeFor<IZeroMQCommandReply>(typeof(Receipt), 1);
            MessageSharkSerializer.RegisterTypeFor<IZeroMQRequest>(typeof(Order), 1);
            MessageSharkSerializer.RegisterTypeFor<IZeroMQResponse>(typeof(Receipt), 1);
        }

        static string Address()
        {
            // The port is free when chosen but is not held, so the connectors bind it later.
            return "tcp://127.0.0.1:" + Loopback.FreePort();
        }

        static void Take(Order order)
        {
            // The text "fail" makes both handlers throw, so faults can be checked on the one-way
            // and request-reply paths.
            if (order.Text == "fail") throw new InvalidOperationException("handler failed");
            lock (Taken) Taken.Add(order.Text);
            Arrived.Set();
        }

        static Receipt Reply(Order order)
        {
            if (order.Text == "fail") throw new InvalidOperationException("handler failed");
            return new Receipt { Text = order.Text.ToUpper() };
        }

        [Fact]
        public void SenderReachesReceiverOneWayAndRequestResponseWithFaults()
        {
            var address = Address();
            var errors = new List<Exception>();
            using (var receiver = new ZeroMQReceiver(address))
            using (var sender = new ZeroMQSender(address))
            {
                receiver.ErrorReceived = ex => { lock (errors) errors.Add(ex); };
                receiver.Register<Order>(order => Take(order));
                receiver.Register<Order, Receipt>(order => Reply(order));
                // Handlers are registered before Start, so every send below finds them.
                receiver.Start();

                sender.Send(new Order { Text = "sync" });
                // The synchronous send has returned, so its text is expected to be recorded
                // already.
                lock (Taken) Assert.Contains("sync", Taken);
                // Drops any signal left from earlier so that WaitOne waits for the asynchronous
                // order.
                Arrived.Reset();
                sender.Send(new Order { Text = "async", IsAsync = true });
                Assert.True(Arrived.WaitOne(5000));
                lock (Taken) Assert.Contains("async", Taken);

                // a command is keyed by the type it is sent as: nothing handles IZeroMQCommand
                Assert.Contains("No handler is registered for IZeroMQCommand", Assert.Throws<ZeroMQFaultException>(() => sender.Send<IZeroMQCommand>(new Order { Text = "stray" })).Message);
                Assert.Equal("HELLO", sender.Send<Order, Receipt>(new Order { Text = "hello" }).Text);

                // The handler's exception comes back to the sender as a ZeroMQFaultException that
                // carries its message, and it also reaches ErrorReceived.
                Assert.Contains("handler failed", Assert.Throws<ZeroMQFaultException>(() => sender.Send(new Order { Text = "fail" })).Message);
                Assert.Contains("handler failed", Assert.Throws<ZeroMQFaultException>(() => sender.Send<Order, Receipt>(new Order { Text = "fail" })).Message);
                lock (errors) Assert.Contains(errors, ex => ex.Message == "handler failed");
            }
            // Builds a new receiver on the same address once the pair is disposed, so the test
            // fails if that throws.
            using (new ZeroMQReceiver(address)) { }
        }

        [Fact]
        public void ClientGetsTheServersResponse()
        {
            var address = Address();
            using (var server = new ZeroMQServer(address))
            using (var client = new ZeroMQClient(address))
            {
                // The handler throws for "fail" and otherwise appends "!", e.g. "hi" gives "hi!".
                server.Register<Order, Receipt>(order => order.Text == "fail" ? throw new InvalidOperationException() : new Receipt { Text = order.Text + "!" });
                server.Start();

                // Unlike the sender, the client does not raise a handler fault: the test expects
                // null instead.
                Assert.Null(client.Send<Order, Receipt>(new Order { Text = "fail" }));
                Assert.Equal("hi!", client.Send<Order, Receipt>(new Order { Text = "hi" }).Text);
            }
            using (new ZeroMQServer(address)) { }
        }

        [Fact]
        public void ClientTimesOutWhenNoServerAnswers()
        {
            using (var client = new ZeroMQClient(Address()))
            {
                // No server exists at the address, so the send blocks until it times out. Running
                // it as a task limits the wait to 20 seconds.
                var send = Task.Run(() => client.Send<Order, Receipt>(new Order { Text = "hi" }));
                Assert.IsType<TimeoutException>(Assert.Throws<AggregateException>(() => send.Wait(20000)).InnerException);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SubscriberReceivesWhatIsPublished(bool isSync)
        {
            var address = Address();
            var received = new ManualResetEvent(false);
            using (var subscriber = new ZeroMQSubscriber<Tick>(address))
            using (var publisher = new ZeroMQPublisher<Tick>(address))
            {
                // Only a tick named "tick" sets the event.
                subscriber.Received = tick => { if (tick.Name == "tick") received.Set(); };
                subscriber.Start();

                // Publishes again every 100 ms, up to 50 times (about 5 seconds), until the
                // subscriber signals. The test therefore does not rely on the first message being
                // delivered.
                for (var i = 0; i < 50 && !received.WaitOne(100); i++)
                    publisher.Send(new Tick { Name = "tick", IsSync = isSync });

                // WaitOne(0) only reads the event's current state without waiting.
                Assert.True(received.WaitOne(0));
            }
            using (new ZeroMQSubscriber<Tick>(address)) { }
        }
    }
}
