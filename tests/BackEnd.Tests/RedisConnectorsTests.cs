/*
 * Tests a Redis-based receiver and sender pair on a fresh loopback port. xUnit builds a new
 * instance for each test: the constructor registers one-way and request-reply handlers for Note,
 * starts the receiver, waits for its port and only then creates the sender. Dispose tears both
 * down afterwards. The static constructor registers Note and Echo with the serializer under id 1
 * before any instance exists. Received and Arrived are static, so results from earlier tests may
 * still be in them. Both handlers throw on the text "fail" so that faults can be checked at the
 * sender and in ErrorReceived.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MessageShark;
using Phoenix.RedisConnectors;
using Xunit;

namespace BackEnd.Tests
{
    public class Note : IRedisCommand
    {
        public string Key { get; set; }
        public bool IsAsync { get; set; }
        public string CommandID { get; set; }
        public RedisPatternType Pattern { get; set; }
        public string Text { get; set; }
    }

    public class Echo : IRedisCommandReply
    {
        public string Text { get; set; }
    }

    public class RedisConnectorsTests : IDisposable
    {
        static readonly List<string> Received = new List<string>();
        static readonly AutoResetEvent Arrived = new AutoResetEvent(false);
        readonly List<Exception> _errors = new List<Exception>();
        readonly RedisReceiver _receiver;
        readonly RedisSender _sender;

        static RedisConnectorsTests()
        {
            MessageSharkSerializer.RegisterTypeFor<IRedisCommand>(typeof(Note), 1);
            MessageSharkSerializer.RegisterTypeFor<IRedisCommandReply>(typeof(Echo), 1);
        }

        public RedisConnectorsTests()
        {
            var port = Loopback.FreePort();
            _receiver = new RedisReceiver("tests", "127.0.0.1", port);
            // Collects handler exceptions across threads, hence the lock.
            _receiver.ErrorReceived = ex => { lock (_errors) _errors.Add(ex); };
            _receiver.Register<Note>(note => Take(note));
            _receiver.Register<Note, Echo>(note => Reply(note));
            _receiver.Start();
            // The sender is only created once the receiver accepts connections on the port.
            Loopback.WaitForPort(port);
            _sender = new RedisSender("tests", "127.0.0.1", port);
        }

        static void Take(Note note)
        {
            if (note.Text == "fail") throw new InvalidOperationException("handler failed");
            lock (Received) Received.Add(note.Text);
            Arrived.Set();
        }

        static Echo Reply(Note note)
        {
            if (note.Text == "fail") throw new InvalidOperationException("handler failed");
            return new Echo { Text = note.Text.ToUpper() };
        }

        [Fact]
        public void OneWayCommandsReachTheHandler()
        {
            _sender.Send(new Note { Text = "sync" });
            // The test expects a send without IsAsync to return only after the handler has run, so
            // no wait is needed.
            lock (Received) Assert.Contains("sync", Received);

            // Clears any signal left by the synchronous send, so WaitOne only succeeds for the
            // asynchronous one.
            Arrived.Reset();
            _sender.Send(new Note { Text = "async", IsAsync = true });
            Assert.True(Arrived.WaitOne(5000));
            lock (Received) Assert.Contains("async", Received);
        }

        [Fact]
        public void RequestGetsTheHandlersReply()
        {
            Assert.Equal("HELLO", _sender.Send<Note, Echo>(new Note { Text = "hello" }).Text);
        }

        [Fact]
        public void HandlerFaultsComeBackAsRedisFaultException()
        {
            Assert.Contains("handler failed", Assert.Throws<RedisFaultException>(() => _sender.Send(new Note { Text = "fail" })).Message);
            Assert.Contains("handler failed", Assert.Throws<RedisFaultException>(() => _sender.Send<Note, Echo>(new Note { Text = "fail" })).Message);
            lock (_errors) Assert.Contains(_errors, ex => ex.Message == "handler failed");
        }

        [Fact]
        public void RequestNobodyAnswersTimesOut()
        {
            // No handler answers Note with a Note, so the send blocks until its own timeout.
            // Task.Run lets the test limit the wait to 30 seconds.
            var send = Task.Run(() => _sender.Send<Note, Note>(new Note { Text = "nobody" }));
            // Task.Wait wraps the task's exception in an AggregateException, so the
            // TimeoutException is its inner exception.
            Assert.IsType<TimeoutException>(Assert.Throws<AggregateException>(() => send.Wait(30000)).InnerException);
        }

        public void Dispose()
        {
            _sender.Dispose();
            _receiver.Dispose();
        }
    }
}
