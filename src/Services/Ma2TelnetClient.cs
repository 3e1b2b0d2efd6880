/*
 * Keeps one TCP telnet session to the console. ConnectAsync closes any previous session, connects,
 * starts a background read loop and sends the login command. Outgoing commands are serialised by a
 * semaphore and end in CR LF; incoming bytes are stripped of telnet negotiation and decoded as
 * UTF-8 for TextReceived. The current TcpClient field is the shared state: Close clears it with a
 * compare-exchange, so only the first of Disconnect or the read loop to close a given connection
 * disposes it and raises ConnectionClosed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MA2Workbench.Services;

/// <summary>The telnet link to a grandMA2 console: one connection at a time, reusable after a disconnect.</summary>
public sealed class Ma2TelnetClient : IDisposable
{
    /// <summary>
    /// One write at a time, so commands from different callers cannot interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private TcpClient? _tcp;

    /// <summary>Received text as it arrives (telnet option bytes dropped; ANSI codes and CR kept).</summary>
    public event EventHandler<string>? TextReceived;
    /// <summary>Raised once per connection when it ends, with the reason.</summary>
    public event EventHandler<string>? ConnectionClosed;

    public bool IsConnected => _tcp is not null;

    public async Task ConnectAsync(string host, int port, string username, string password, IPAddress? localAddress = null, CancellationToken ct = default)
    {
        // The old connection's ConnectionClosed is raised here; its read loop later finds the
        // field changed and does nothing more.
        Disconnect();
        // A given local address binds the socket to that interface; port 0 lets the system pick
        // the local port.
        var tcp = localAddress is null ? new TcpClient() : new TcpClient(new IPEndPoint(localAddress, 0));
        try { await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false); }
        catch { tcp.Dispose(); throw; }
        // Sends each short command at once instead of waiting to batch bytes.
        tcp.NoDelay = true;
        _tcp = tcp;
        // The loop gets this instance rather than the field, so Close can later check whether it
        // is still the current connection.
        _ = Task.Run(() => ReadLoopAsync(tcp));
        await SendCommandAsync($"Login \"{username}\" \"{password}\"", ct).ConfigureAwait(false);
    }

    public async Task SendCommandAsync(string command, CancellationToken ct = default)
    {
        var bytes = Encoding.UTF8.GetBytes(command + "\r\n");
        // Both the wait for the lock and the write honour the token.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Read under the lock, so a command after Disconnect fails with IOException instead of
            // writing.
            var tcp = _tcp ?? throw new IOException("未连接 MA2。");
            await tcp.GetStream().WriteAsync(bytes, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or SocketException) { throw new IOException("MA2 连接已断开，命令未发送。", ex); }
        finally { _writeLock.Release(); }
    }

    public void Disconnect()
    {
        if (_tcp is { } tcp) Close(tcp, "已断开 MA2 连接。");
    }

    public void Dispose() => Disconnect();

    private async Task ReadLoopAsync(TcpClient tcp)
    {
        var reason = "MA2 已关闭连接。";
        var buffer = new byte[4096];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        var decoder = Encoding.UTF8.GetDecoder();
        var state = 0; // 0 data, 1 after IAC, 2 option byte, 3 inside SB, 4 IAC inside SB
        try
        {
            var stream = tcp.GetStream();
            int read;
            while ((read = await stream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                // Kept bytes are compacted to the front of the same buffer; this works because
                // kept never passes i.
                var kept = 0;
                for (var i = 0; i < read; i++)
                {
                    var b = buffer[i];
                    // IAC (255) starts a command. A doubled IAC is a literal 255 byte. WILL, WONT,
                    // DO and DONT (251–254) skip one option byte. SB (250) skips everything up to
                    // IAC SE (255 240). Any other command byte ends the sequence.
                    switch (state)
                    {
                        case 0: if (b == 255) state = 1; else buffer[kept++] = b; break;
                        case 1: state = b switch { 255 => 0, >= 251 => 2, 250 => 3, _ => 0 }; if (b == 255) buffer[kept++] = b; break;
                        case 2: state = 0; break;
                        case 3: if (b == 255) state = 4; break;
                        // State 4 is IAC inside SB: SE (240) ends the subnegotiation, and any
                        // other byte goes back to skipping it.
                        default: state = b == 240 ? 0 : 3; break;
                    }
                }
                // The decoder keeps state between reads, so a UTF-8 character split across two
                // packets is completed on the next read. chars is sized for the worst case of a
                // full buffer.
                var count = decoder.GetChars(buffer, 0, kept, chars, 0);
                // Raised from the background read loop, not on the thread that called
                // ConnectAsync.
                if (count > 0) TextReceived?.Invoke(this, new string(chars, 0, count));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or InvalidOperationException) { reason = "MA2 连接中断：" + ex.Message; }
        // Reached on a clean end of stream (read returns 0) or after a caught error, each with its
        // own reason text.
        Close(tcp, reason);
    }

    private void Close(TcpClient tcp, string reason)
    {
        // Goes on only if the field still holds this tcp, clearing it atomically. A repeat call
        // for the same connection, or a call for one already replaced, returns without disposing
        // or raising the event.
        if (Interlocked.CompareExchange(ref _tcp, null, tcp) != tcp) return;
        tcp.Dispose();
        ConnectionClosed?.Invoke(this, reason);
    }
}
