using System.Net;
using System.Net.Sockets;
using Rensadex.Contracts.Transports;
using Rensadex.Transport.OSC;
using Rensadex.TransportFramework;

namespace Rensadex.Tests.Foundation;

public class TransportTests
{
    [Fact]
    public void Osc_message_round_trips_with_padded_big_endian_arguments()
    {
        var message = new OscMessage("/ch/01/mix/fader", [42, 0.75f, "abcd"]);

        var packet = OscCodec.Encode(message);

        // 20-byte address + ",ifs" padded to 8 + int 4 + float 4 + "abcd" padded to 8.
        Assert.Equal(44, packet.Length);
        // The int argument starts at byte 28 (20 address bytes plus 8 type-tag bytes) and is
        // big-endian, so 42 lands in the last byte.
        Assert.Equal(new byte[] { 0, 0, 0, 42 }, packet[28..32]);
        var decoded = OscCodec.Decode(packet);
        Assert.Equal("/ch/01/mix/fader", decoded.Address);
        Assert.Equal(new object[] { 42, 0.75f, "abcd" }, decoded.Arguments);
        // The first 20 bytes hold only the address. Without the type-tag string, decoding fails.
        Assert.Throws<FormatException>(() => OscCodec.Decode(packet.AsSpan(0, 20)));
    }

    [Fact]
    public void Priority_queue_serves_high_then_normal_then_low_each_in_order()
    {
        var queue = new PriorityMessageQueue();
        foreach (var (priority, name) in new[]
                 {
                     (TransportPriority.Low, "low"), (TransportPriority.Normal, "normal-1"),
                     (TransportPriority.RealTime, "realtime"), (TransportPriority.Normal, "normal-2"),
                     (TransportPriority.High, "high")
                 })
            queue.Enqueue(new TransportMessage(ReadOnlyMemory<byte>.Empty, priority, name));

        var order = new List<string>();
        while (queue.TryDequeue(out var next))
            order.Add(next.Destination);

        // RealTime outranks High, and messages of equal priority keep their enqueue order.
        Assert.Equal(["realtime", "high", "normal-1", "normal-2", "low"], order);
    }

    [Fact]
    public async Task Osc_transport_goes_on_receiving_after_a_handler_fails_on_a_datagram()
    {
        int port;
        // Binding to port 0 yields a free port, which is released for the transport to take.
        using (var probe = new UdpClient(0)) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var transport = new OscUdpTransport(new IPEndPoint(IPAddress.Loopback, 9), port);
        var received = new List<string>();
        // The address is recorded before the throw, so "/bad" is counted even though its handler
        // fails.
        transport.Subscribe((message, _) =>
        {
            var address = OscCodec.Decode(message.Payload.Span).Address;
            received.Add(address);
            if (address == "/bad") throw new FormatException("handler failed");
            return Task.CompletedTask;
        });
        await transport.ConnectAsync(default);

        using var sender = new UdpClient();
        foreach (var address in new[] { "/bad", "/good" })
        {
            var packet = OscCodec.Encode(new OscMessage(address, []));
            await sender.SendAsync(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
        }
        // Polls for up to about five seconds (50 × 100 ms) for both datagrams.
        for (var wait = 0; wait < 50 && received.Count < 2; wait++)
            await Task.Delay(100);
        await transport.DisconnectAsync(default);
        // "/good" arrives after the handler threw on "/bad", so the receive loop outlives a
        // failing handler.
        Assert.Equal(["/bad", "/good"], received);
    }
}
