// Stand-ins for the named, session-wide Mutex and EventWaitHandle that Program uses for a single
// instance: Mono keeps named wait handles inside one process. A name is held by listening on a
// loopback port derived from it, and setting another process's event connects to that port.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Bellalia;

internal sealed class Mutex : IDisposable
{
    private readonly TcpListener? holder;

    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        holder = NamedPort.TryListen(name);
        createdNew = holder != null;
    }

    public void Dispose() => holder?.Stop();
}

internal sealed class EventWaitHandle : System.Threading.EventWaitHandle
{
    private readonly TcpListener? owner;
    private readonly int port;

    public EventWaitHandle(bool initialState, EventResetMode mode, string name) : base(initialState, mode)
    {
        port = NamedPort.Of(name);
        owner = NamedPort.TryListen(name);
        if (owner != null)
            _ = Accept(owner);
    }

    private async Task Accept(TcpListener listener)
    {
        try
        {
            while (true)
            {
                using TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                base.Set();
            }
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>Sets this event, or the one held by the process that created it first.</summary>
    public new bool Set()
    {
        if (owner != null)
            return base.Set();
        try
        {
            using TcpClient client = new();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    protected override void Dispose(bool explicitDisposing)
    {
        owner?.Stop();
        base.Dispose(explicitDisposing);
    }
}

internal static class NamedPort
{
    public static int Of(string name)
    {
        byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.UserName + "\n" + name));
        return 49152 + (BitConverter.ToUInt16(hash, 0) % 16000);
    }

    public static TcpListener? TryListen(string name)
    {
        TcpListener listener = new(IPAddress.Loopback, Of(name)) { ExclusiveAddressUse = true };
        try
        {
            listener.Start();
            return listener;
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
