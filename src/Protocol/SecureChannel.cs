using System.Buffers.Binary;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace FentaRix.Core.Protocol;

/// <summary>
/// The encrypted, password-authenticated link between the main PC and a helper.
///
/// Both ends derive the same key from the password. The handshake swaps fresh nonces and
/// proves, with an HMAC over them, that each side holds the key without sending it. Each
/// direction then gets a session key of its own, and every message is AES-GCM sealed under a
/// counter nonce and length-framed.
/// </summary>
public sealed class SecureChannel : IDisposable
{
    /// <summary>How often each side sends something, so silence means the link is gone.</summary>
    public static TimeSpan KeepAliveInterval { get; } = TimeSpan.FromSeconds(2);

    private const int NonceSize = 32;
    private const int TagSize = 16;
    private const int MaxFrame = 64 * 1024 * 1024;
    private static readonly byte[] Salt = "FentaRix.SecureChannel.v1"u8.ToArray();

    private readonly Stream _stream;
    private readonly AesGcm _sendCipher;
    private readonly AesGcm _receiveCipher;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private long _sendCounter;
    private long _receiveCounter;

    private SecureChannel(Stream stream, byte[] sendKey, byte[] receiveKey)
    {
        _stream = stream;
        _sendCipher = new AesGcm(sendKey, TagSize);
        _receiveCipher = new AesGcm(receiveKey, TagSize);
    }

    /// <summary>The key for a password: the same on every computer.</summary>
    public static byte[] DeriveKey(string password) =>
        Rfc2898DeriveBytes.Pbkdf2(password, Salt, 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>The main PC's end. Throws <see cref="AuthenticationException"/> when the helper has another password.</summary>
    public static async Task<SecureChannel> AcceptAsync(Stream stream, byte[] key, CancellationToken ct)
    {
        var serverNonce = RandomNumberGenerator.GetBytes(NonceSize);
        await stream.WriteAsync(serverNonce, ct);
        var clientNonce = await ReadHandshakeAsync(stream, NonceSize, ct);
        var clientProof = await ReadHandshakeAsync(stream, HMACSHA256.HashSizeInBytes, ct);
        if (!CryptographicOperations.FixedTimeEquals(clientProof, Proof(key, "client", serverNonce, clientNonce)))
            throw new AuthenticationException("Wrong password");
        await stream.WriteAsync(Proof(key, "server", serverNonce, clientNonce), ct);
        return new SecureChannel(stream,
            Proof(key, "to-client", serverNonce, clientNonce), Proof(key, "to-server", serverNonce, clientNonce));
    }

    /// <summary>The helper's end. Throws <see cref="AuthenticationException"/> when the main PC refuses the password.</summary>
    public static async Task<SecureChannel> ConnectAsync(Stream stream, byte[] key, CancellationToken ct)
    {
        var serverNonce = await ReadHandshakeAsync(stream, NonceSize, ct);
        var clientNonce = RandomNumberGenerator.GetBytes(NonceSize);
        await stream.WriteAsync(clientNonce, ct);
        await stream.WriteAsync(Proof(key, "client", serverNonce, clientNonce), ct);
        var serverProof = await ReadHandshakeAsync(stream, HMACSHA256.HashSizeInBytes, ct);
        if (!CryptographicOperations.FixedTimeEquals(serverProof, Proof(key, "server", serverNonce, clientNonce)))
            throw new AuthenticationException("The main PC has another password");
        return new SecureChannel(stream,
            Proof(key, "to-server", serverNonce, clientNonce), Proof(key, "to-client", serverNonce, clientNonce));
    }

    private static byte[] Proof(byte[] key, string purpose, byte[] serverNonce, byte[] clientNonce) =>
        HMACSHA256.HashData(key, (byte[])[.. Encoding.ASCII.GetBytes(purpose), .. serverNonce, .. clientNonce]);

    /// <summary>A handshake cut short means the other side refused it.</summary>
    private static async Task<byte[]> ReadHandshakeAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        try { await stream.ReadExactlyAsync(buffer, ct); }
        catch (EndOfStreamException) { throw new AuthenticationException("The other computer refused the password"); }
        return buffer;
    }

    /// <summary>Seals and sends one message. Safe to call from several tasks at once.</summary>
    public async Task SendAsync(Message message, CancellationToken ct = default)
    {
        var plain = Message.Encode(message);
        var frame = new byte[4 + plain.Length + TagSize];
        BinaryPrimitives.WriteInt32BigEndian(frame, plain.Length + TagSize);
        await _sendLock.WaitAsync(ct);
        try
        {
            _sendCipher.Encrypt(CounterNonce(_sendCounter++), plain,
                frame.AsSpan(4, plain.Length), frame.AsSpan(4 + plain.Length));
            await _stream.WriteAsync(frame, ct);
            await _stream.FlushAsync(ct);
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>The next message. Throws <see cref="EndOfStreamException"/> when the other side has closed.</summary>
    public async Task<Message> ReceiveAsync(CancellationToken ct = default) =>
        await ReadFrameAsync(Timeout.InfiniteTimeSpan, ct) ?? throw new EndOfStreamException("The connection was closed");

    /// <summary>
    /// The next message, or null when the other side closed cleanly. Throws <see cref="TimeoutException"/>
    /// when nothing arrived for several <see cref="KeepAliveInterval"/>s.
    /// </summary>
    public Task<Message?> ReceiveWithTimeoutAsync(CancellationToken ct = default) =>
        ReadFrameAsync(KeepAliveInterval * 4, ct);

    private async Task<Message?> ReadFrameAsync(TimeSpan timeout, CancellationToken ct)
    {
        var header = new byte[4];
        using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            wait.CancelAfter(timeout);
            try
            {
                var read = await _stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, wait.Token);
                if (read == 0) return null;
                if (read < 4) throw new EndOfStreamException("The connection was cut mid-frame");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"Nothing arrived for {timeout.TotalSeconds:0}s");
            }
        }

        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length < TagSize || length > MaxFrame)
            throw new InvalidDataException($"A frame of {length} bytes");
        var sealedData = new byte[length];
        await _stream.ReadExactlyAsync(sealedData, ct);

        var plain = new byte[length - TagSize];
        try
        {
            _receiveCipher.Decrypt(CounterNonce(_receiveCounter++), sealedData.AsSpan(0, plain.Length),
                sealedData.AsSpan(plain.Length), plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new InvalidDataException("A frame failed to open");
        }
        return Message.Decode(plain);
    }

    private static byte[] CounterNonce(long counter)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    public void Dispose()
    {
        _sendCipher.Dispose();
        _receiveCipher.Dispose();
    }
}
