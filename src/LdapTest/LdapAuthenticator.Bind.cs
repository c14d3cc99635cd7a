/*
 * Tests an LDAP server in two stages. AuthenticateAsync first opens a plain TCP connection to the
 * host and port, turning a timed-out connect into Timeout and other socket errors into
 * Unreachable. Only when that connect succeeds does it run the blocking Bind on the thread pool.
 * Bind maps LDAP failures onto LdapProbeStatus values, so network and credential failures come
 * back as a status and not as an exception.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Sockets;

namespace Syrilio.LdapTest;

/// <summary>
/// The bind of the LDAP test: the server is reached first within ConnectTimeout, then a simple
/// bind with the given user and password runs within BindTimeout.
/// </summary>
internal sealed partial class LdapAuthenticator
{
    public async Task<LdapProbeResult> AuthenticateAsync(string server, int port, string username, string password,
        CancellationToken cancellationToken)
    {
        // The TCP connection only shows that something accepts connections on the port; it is
        // disposed when this block ends, before Bind opens its own LDAP connection.
        using (var tcp = new TcpClient())
        {
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels when either the caller's token fires or ConnectTimeout
            // elapses, so the connect waits at most ConnectTimeout.
            connect.CancelAfter(ConnectTimeout);
            try
            {
                await tcp.ConnectAsync(server, port, connect.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter lets only the timeout's cancellation land here; when the caller
                // cancelled, the exception propagates.
                return new LdapProbeResult(LdapProbeStatus.Timeout);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                return new LdapProbeResult(LdapProbeStatus.Timeout);
            }
            catch (SocketException ex)
            {
                // Any other socket error, such as a refused connection or an unknown host, becomes
                // Unreachable with the socket's message.
                return new LdapProbeResult(LdapProbeStatus.Unreachable, ex.Message);
            }
        }
        // The token only keeps Bind from starting; a bind already running is bounded by
        // BindTimeout.
        return await Task.Run(() => Bind(server, port, username, password), cancellationToken);
    }

    private static LdapProbeResult Bind(string server, int port, string username, string password)
    {
        try
        {
            // The two false flags mean the server name is not taken as fully qualified and the
            // connection is over TCP rather than connectionless.
            using var connection = new LdapConnection(
                new LdapDirectoryIdentifier(server, port, false, false),
                new NetworkCredential(username, password),
                AuthType.Basic);
            connection.SessionOptions.ProtocolVersion = 3;
            connection.Timeout = BindTimeout;
            connection.Bind();
            return new LdapProbeResult(LdapProbeStatus.Success);
        }
        catch (LdapException ex) when (ex.ErrorCode == 49) // invalidCredentials
        {
            return new LdapProbeResult(LdapProbeStatus.InvalidCredentials);
        }
        catch (LdapException ex) when (ex.ErrorCode == 85) // timeout
        {
            return new LdapProbeResult(LdapProbeStatus.Timeout);
        }
        catch (LdapException ex) when (ex.ErrorCode == 81) // server down
        {
            return new LdapProbeResult(LdapProbeStatus.Unreachable, ex.Message);
        }
        catch (LdapException ex)
        {
            // Any other LDAP error is a protocol error, carrying the server's own message when it
            // sent one.
            return new LdapProbeResult(LdapProbeStatus.ProtocolError, ex.ServerErrorMessage ?? ex.Message);
        }
        catch (DirectoryOperationException ex)
        {
            return new LdapProbeResult(LdapProbeStatus.ProtocolError, ex.Message);
        }
    }
}
