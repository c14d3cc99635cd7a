// Stand-in for the LDAP directory the LDAP test binds to (LdapAuthenticator, System.DirectoryServices.Protocols).
// It listens on loopback on a free port and answers LDAPv3 simple binds only: success (0) for the
// one user/password it is given, invalidCredentials (49) for any other; an unbind closes the
// connection. Reached at 127.0.0.1:<Port>, the address and port the LDAP settings name.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Syrilio.Stubs.Ldap;

public sealed class LdapBindStub : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _user;
    private readonly string _password;
    private readonly CancellationTokenSource _stop = new();

    public LdapBindStub(string user, string password)
    {
        _user = user;
        _password = password;
        _listener.Start();
        _ = AcceptLoop();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                while (await ReadElement(stream) is { } message)
                {
                    // LDAPMessage ::= SEQUENCE { messageID INTEGER, protocolOp }
                    var pos = 0;
                    var (_, idBytes) = Next(message, ref pos);
                    var (opTag, op) = Next(message, ref pos);
                    if (opTag == 0x42) return; // unbindRequest
                    // Any other request, such as a search, closes the connection with no reply,
                    // whereas a directory server answers it.
                    if (opTag != 0x60) return; // only bindRequest is served
                    var opPos = 0;
                    // The version is skipped without any check, whereas a directory server rejects
                    // versions it does not support.
                    Next(op, ref opPos); // version
                    var (_, name) = Next(op, ref opPos);
                    var (authTag, password) = Next(op, ref opPos);
                    // The bind name must equal the given user character for character, whereas a
                    // directory server compares DNs by their attribute matching rules.
                    var ok = authTag == 0x80
                             && Encoding.UTF8.GetString(name) == _user
                             && Encoding.UTF8.GetString(password) == _password;
                    var result = new byte[] { 0x0A, 0x01, (byte)(ok ? 0 : 49), 0x04, 0x00, 0x04, 0x00 };
                    var response = Tlv(0x30, [.. Tlv(0x02, idBytes), .. Tlv(0x61, result)]);
                    await stream.WriteAsync(response);
                }
            }
            catch (IOException) { }
        }
    }

    private static async Task<byte[]?> ReadElement(NetworkStream stream)
    {
        var head = new byte[2];
        if (!await ReadExactly(stream, head)) return null;
        int length = head[1];
        if ((length & 0x80) != 0)
        {
            var lenBytes = new byte[length & 0x7F];
            if (!await ReadExactly(stream, lenBytes)) return null;
            length = lenBytes.Aggregate(0, (acc, b) => (acc << 8) | b);
        }
        var body = new byte[length];
        return await ReadExactly(stream, body) ? body : null;
    }

    private static async Task<bool> ReadExactly(NetworkStream stream, byte[] buffer)
    {
        try { await stream.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    private static (byte Tag, byte[] Value) Next(byte[] data, ref int pos)
    {
        var tag = data[pos++];
        int length = data[pos++];
        if ((length & 0x80) != 0)
        {
            var count = length & 0x7F;
            length = 0;
            for (var i = 0; i < count; i++) length = (length << 8) | data[pos++];
        }
        var value = data[pos..(pos + length)];
        pos += length;
        return (tag, value);
    }

    private static byte[] Tlv(byte tag, byte[] value)
        => value.Length < 128
            ? [tag, (byte)value.Length, .. value]
            : [tag, 0x82, (byte)(value.Length >> 8), (byte)value.Length, .. value];

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
