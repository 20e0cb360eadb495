/*
 * Carries JSON requests from a client to a service-side loop over a named pipe, using
 * length-prefixed frames in both directions. Send, or TestChallenge in diagnostic mode, checks the
 * path against Allowed, writes one request frame and reads one reply frame. The constructor starts
 * Serve on a background task. Serve accepts one connection at a time and passes the request to
 * WindowsUpdates.Remote or Api.Post. It then writes back the result or an error object. Both sides
 * apply the same path list and a 15-second deadline, and Dispose cancels the shared stop source
 * before waiting for Serve to end.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
namespace AlmeRia;
internal sealed class ControlRelay : IDisposable
{
    /// <summary>
    /// Pipe name used by Send, and by the server outside diagnostic mode.
    /// </summary>
    private const string Pipe = @"ProtectedPrefix\Administrators\AlmeRia\Control";
    private readonly Task server;
    private readonly string pipeName;
    private readonly bool diagnostic;
    /// <summary>
    /// Exact-match list checked by both client and server; a null path matches no pattern and is
    /// rejected.
    /// </summary>
    internal static bool Allowed(string path) => path is "/v1/servers" or "/local/windows-update" or "/v1/challenge" or "/v1/lease" or "/v1/device/challenge" or "/v1/device/request";
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// In diagnostic mode each instance gets its own random pipe name, so it cannot collide with
    /// the real server, and Serve also grants the current user access.
    /// </summary>
    public ControlRelay(bool diagnostic = false) { this.diagnostic = diagnostic; pipeName = diagnostic ? "AlmeRia.TestControl." + Guid.NewGuid().ToString("N") : Pipe; server = Task.Run(Serve); }
    public static Task<JsonElement> Send(string path, object body, CancellationToken ct) => SendTo(Pipe, path, body, ct);
    /// <summary>
    /// Throws unless diagnostic, because only then does pipeName point at this instance's private
    /// pipe.
    /// </summary>
    internal Task<JsonElement> TestChallenge(string id, CancellationToken ct) { if (!diagnostic) throw new InvalidOperationException(); return SendTo(pipeName, "/v1/device/challenge", new { id }, ct); }
    private static async Task<JsonElement> SendTo(string pipeName, string path, object body, CancellationToken ct)
    {
        if (!Allowed(path)) throw new IOException("Недопустимый путь управления.");
        // Whichever comes first, caller cancellation or 15 seconds from here, aborts the connect,
        // the write and the read.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        ct = deadline.Token;
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(ct);
        await Write(pipe, JsonSerializer.SerializeToUtf8Bytes(new { path, body }), ct);
        // A reply may be up to 256 KiB, much more than the 20000 bytes the server accepts for a
        // request.
        using var response = JsonDocument.Parse(await Read(pipe, 256 * 1024, ct));
        // relayError marks a failure the server hid on purpose; error carries an ApiFailure code,
        // and a null code becomes SERVICE_UNAVAILABLE.
        if (response.RootElement.TryGetProperty("relayError", out _)) throw new IOException("Служба не смогла связаться с сервером управления. Проверьте физическое подключение.");
        if (response.RootElement.TryGetProperty("error", out var code)) throw new ApiFailure(code.GetString() ?? "SERVICE_UNAVAILABLE");
        // Clone keeps the element valid after the document is disposed on return.
        return response.RootElement.Clone();
    }
    private async Task Serve()
    {
        using var api = new Api(true);
        var security = new PipeSecurity();
        // Blocks inheritance and drops inherited rules, so only the rules added below grant
        // access.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid }) security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        if (diagnostic) security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        while (!stop.IsCancellationRequested)
        {
            var transientFailure = false;
            try
            {
                // One instance plus FirstPipeInstance makes creation fail if the name already
                // exists; that failure is caught below as transient and retried after 200 ms.
                using var pipe = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 16 * 1024, 16 * 1024, security);
                await pipe.WaitForConnectionAsync(stop.Token);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                // Per-request deadline covering the read, the dispatch and the reply write.
                deadline.CancelAfter(TimeSpan.FromSeconds(15));
                byte[] response;
                try
                {
                    var frame = await Read(pipe, 20000, deadline.Token);
                    // MaxDepth 16 bounds how deeply the request JSON may nest.
                    using var payload = JsonDocument.Parse(frame, new JsonDocumentOptions { MaxDepth = 16 });
                    var path = payload.RootElement.GetProperty("path").GetString();
                    if (!Allowed(path)) throw new IOException("Path denied");
                    // The Windows update path is handled in-process; every other allowed path is
                    // forwarded to Api.Post.
                    var result = path == "/local/windows-update"
                        ? await WindowsUpdates.Remote(payload.RootElement.GetProperty("body"), deadline.Token)
                        : await api.Post(path!, payload.RootElement.GetProperty("body"), deadline.Token);
                    response = JsonSerializer.SerializeToUtf8Bytes(result);
                }
                catch (ApiFailure code) { response = JsonSerializer.SerializeToUtf8Bytes(new { error = code.Code }); }
                // Do not expose the exception type/details to the user-space UI: local HTTPS failures
                // can otherwise be mistaken for server 5xx and produce misleading service-unavailable UI.
                catch { response = "{\"relayError\":true}"u8.ToArray(); }
                await Write(pipe, response, deadline.Token);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch { transientFailure = true; }
            // A short pause avoids spinning on repeated pipe failures; a stop during the pause
            // ends Serve.
            if (transientFailure) { try { await Task.Delay(TimeSpan.FromMilliseconds(200), stop.Token); } catch (OperationCanceledException) { return; } }
        }
    }
    private static async Task Write(Stream stream, byte[] payload, CancellationToken ct)
    {
        // A frame is the payload length as 4 bytes in machine byte order, then the payload; on
        // little-endian hardware a 300-byte payload gets the header 2C 01 00 00.
        await stream.WriteAsync(BitConverter.GetBytes(payload.Length), ct);
        await stream.WriteAsync(payload, ct);
        await stream.FlushAsync(ct);
    }
    private static async Task<byte[]> Read(Stream stream, int limit, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var length = BitConverter.ToInt32(header);
        // Lengths under 2 are rejected, since "{}" is the smallest JSON object; negative lengths
        // fail the same check.
        if (length < 2 || length > limit) throw new IOException("Invalid relay frame");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct);
        return payload;
    }
    /// <summary>
    /// Exceptions from the server task are ignored so that Dispose itself does not throw.
    /// </summary>
    public void Dispose() { stop.Cancel(); try { server.GetAwaiter().GetResult(); } catch { } stop.Dispose(); }
}
