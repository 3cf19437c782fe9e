/*
 * Starts a MenuApiServer for one test on a loopback port that the system handed to a TcpListener
 * bound to port 0. It gives out clients built with the fixed guid and user, and Dispose closes the
 * listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ATHENA.Integration;
using MenuApi;

namespace MenuIntegration.Tests
{
    /// <summary>The stand-in menu server, started on a free loopback port for one test.</summary>
    public sealed class StandIn : IDisposable
    {
        public const string Guid = "3f2c9a10-menu", User = "kasa", Pass = "s3cret";
        public const string Png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

        private readonly MenuApiServer _server;
        public string BaseUrl { get; }

        public StandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _server = new MenuApiServer(BaseUrl, Guid, User, Pass);
            _server.Start();
        }

        /// <summary>
        /// Passing another password gives a client whose token request the server refuses.
        /// </summary>
        public MenuApiClient Client(string pass = Pass) => MenuApiClient.Create(BaseUrl, Guid, User, pass);

        public void Dispose() => _server.Dispose();
    }
}
