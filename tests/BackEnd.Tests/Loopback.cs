/*
 * Finds a free loopback TCP port and polls a port until something accepts connections, so tests
 * can start servers on fresh ports and wait for them.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BackEnd.Tests
{
    static class Loopback
    {
        public static int FreePort()
        {
            // Binding port 0 makes the operating system choose an unused port. It is released
            // again before returning.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            // Retries every 50 ms and rethrows the connection error once ten seconds have passed.
            for (var deadline = DateTime.Now.AddSeconds(10); ; Thread.Sleep(50))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    if (DateTime.Now > deadline) throw;
                }
            }
        }
    }
}
