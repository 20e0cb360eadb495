/*
 * Fakes the tunnel's named pipe to test VpnService.ReadStats. A server stream waits for the
 * client, checks that the request is get=1, sends a canned reply and returns what ReadStats made
 * of it.
 */
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace AlmeRia.Tests;

/// <summary>
/// The tunnel's UAPI pipe, as the status verb reads it.
/// </summary>
public sealed class StatusTests
{
    private const string Peers = """
        private_key=(none)
        listen_port=51821
        public_key=aa
        rx_bytes=100
        tx_bytes=10
        last_handshake_time_sec=250
        public_key=bb
        rx_bytes=200
        tx_bytes=20
        last_handshake_time_sec=100
        """;

    private static async Task<VpnService.Stats> Serve(string reply)
    {
        using var server = new NamedPipeServerStream(@"ProtectedPrefix\Administrators\AmneziaWG\AlmeRia", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // ReadStats starts before the wait, because WaitForConnectionAsync does not finish until a
        // client connects.
        var stats = VpnService.ReadStats(CancellationToken.None);
        await server.WaitForConnectionAsync();
        var request = new byte[7];
        await server.ReadExactlyAsync(request);
        Assert.Equal("get=1\n\n", Encoding.ASCII.GetString(request));
        // Carriage returns are stripped so the reply ends its lines with a bare newline whatever
        // the source file uses.
        await server.WriteAsync(Encoding.ASCII.GetBytes(reply.Replace("\r", "")));
        return await stats;
    }

    [Fact]
    public async Task ReadStatsSumsPeersAndRequiresErrnoZero()
    {
        var stats = await Serve(Peers + "\nerrno=0\n\n");
        // Bytes are summed over peers: 100+200 gives 300 received and 10+20 gives 30 sent. The
        // handshake time is the later one, 250. Any errno other than 0 throws IOException.
        Assert.Equal(new VpnService.Stats(300, 30, 250), stats);
        await Assert.ThrowsAsync<IOException>(() => Serve(Peers + "\nerrno=1\n\n"));
    }
}
