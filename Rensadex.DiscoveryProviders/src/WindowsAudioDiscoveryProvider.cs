using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DiscoveryProviders;

/// <summary>
/// Lists the Windows audio devices (WinMM wave inputs and outputs). Reports none on other
/// systems.
/// </summary>
public sealed class WindowsAudioDiscoveryProvider : IDiscoveryProvider
{
    public string ProviderName => "WindowsAudio";

    public IReadOnlyList<ConnectionType> SupportedConnectionTypes => [ConnectionType.Usb];

    public async IAsyncEnumerable<DiscoveredDevice> ScanAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            yield break;

        var devices = await Task.Run(DoScan, cancellationToken).ConfigureAwait(false);
        foreach (var device in devices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return device;
        }
    }

    private static IReadOnlyList<DiscoveredDevice> DoScan()
    {
        // A device with both an input and an output of the same name is reported once, with
        // both channel counts.
        var channels = new Dictionary<string, (int Inputs, int Outputs)>();
        for (uint i = 0, count = NativeMethods.WaveInGetNumDevs(); i < count; i++)
        {
            var caps = new NativeMethods.WaveCaps();
            if (NativeMethods.WaveInGetDevCaps(i, ref caps, (uint)Marshal.SizeOf<NativeMethods.WaveCaps>()) == 0)
                channels[caps.szPname] = (caps.wChannels, channels.GetValueOrDefault(caps.szPname).Outputs);
        }

        for (uint i = 0, count = NativeMethods.WaveOutGetNumDevs(); i < count; i++)
        {
            var caps = new NativeMethods.WaveCaps();
            if (NativeMethods.WaveOutGetDevCaps(i, ref caps, (uint)Marshal.SizeOf<NativeMethods.WaveCaps>()) == 0)
                channels[caps.szPname] = (channels.GetValueOrDefault(caps.szPname).Inputs, caps.wChannels);
        }

        return channels.Select(pair => new DiscoveredDevice(
            "WindowsAudio",
            DeviceFingerprint.From("winmm", pair.Key),
            "Unknown",
            pair.Key,
            DeviceCategory.Audio,
            DeviceMetadata.Empty
                .With(DeviceMetadata.Keys.Model, pair.Key)
                .With(DeviceMetadata.Keys.InputChannels, pair.Value.Inputs.ToString())
                .With(DeviceMetadata.Keys.OutputChannels, pair.Value.Outputs.ToString())
                .With(DeviceMetadata.Keys.ConnectionType, "USB")
                .With(DeviceMetadata.Keys.Protocol, "WinMM")
                .With(DeviceMetadata.Keys.Transport, "WinMM")))
            .ToList();
    }

    private static class NativeMethods
    {
        [DllImport("winmm.dll", EntryPoint = "waveInGetNumDevs")]
        public static extern uint WaveInGetNumDevs();

        [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)]
        public static extern uint WaveInGetDevCaps(uint uDeviceID, ref WaveCaps pwic, uint cbwic);

        [DllImport("winmm.dll", EntryPoint = "waveOutGetNumDevs")]
        public static extern uint WaveOutGetNumDevs();

        [DllImport("winmm.dll", EntryPoint = "waveOutGetDevCapsW", CharSet = CharSet.Unicode)]
        public static extern uint WaveOutGetDevCaps(uint uDeviceID, ref WaveCaps pwoc, uint cbwoc);

        /// <summary>
        /// WAVEOUTCAPSW layout; WAVEINCAPSW is the same without the trailing dwSupport, so one
        /// struct serves both calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WaveCaps
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;

            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
            public uint dwSupport;
        }
    }
}
