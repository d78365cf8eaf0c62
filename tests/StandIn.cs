using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CalvoLioStub;

// Starts a fresh CalvoLio stand-in on a free port and points the client library at it. The tests
// that use it share one collection, so that none changes the address while another runs.
public sealed class StandIn : IDisposable
{
    public static readonly string Folder = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
    private readonly Service service;

    public StandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        service = new Service(port, Path.Combine(Folder, "accounts.json"));
        service.Start();
        Environment.SetEnvironmentVariable("CALVOLIO_API_URL", service.Url);
    }

    public void Dispose()
    {
        service.Stop();
    }
}
