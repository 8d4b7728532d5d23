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
        Assert.Equal(new byte[] { 0, 0, 0, 42 }, packet[28..32]);
        var decoded = OscCodec.Decode(packet);
        Assert.Equal("/ch/01/mix/fader", decoded.Address);
        Assert.Equal(new object[] { 42, 0.75f, "abcd" }, decoded.Arguments);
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

        Assert.Equal(["realtime", "high", "normal-1", "normal-2", "low"], order);
    }
}
