/*
 * Enumerates the Windows multimedia (WinMM) MIDI input and output ports through P/Invoke and
 * reports each distinct port name as a controller device. ScanAsync runs the blocking enumeration
 * on the thread pool, then streams the collected list and checks cancellation between items.
 * DoScan walks the input ports before the output ports and removes duplicate names. BuildDevice
 * turns each name into a fingerprint, a manufacturer/model pair and metadata. The nested structs
 * must keep the native field order and sizes, because the caps calls fill them by reference.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DiscoveryProviders;

public sealed class MidiDiscoveryProvider : IDiscoveryProvider
{
    public string ProviderName => "Midi";

    public IReadOnlyList<ConnectionType> SupportedConnectionTypes =>
        [ConnectionType.Usb, ConnectionType.Bluetooth];

    public async IAsyncEnumerable<DiscoveredDevice> ScanAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The token only stops the task from starting. Once DoScan runs, the whole enumeration
        // finishes before any device is yielded.
        var devices = await Task.Run(() => DoScan(), cancellationToken).ConfigureAwait(false);
        foreach (var device in devices)
        {
            // Cancellation is observed between yields, so a consumer that cancels mid-stream gets
            // an OperationCanceledException instead of the remaining devices.
            cancellationToken.ThrowIfCancellationRequested();
            yield return device;
        }
    }

    // ------------------------------------------------------------------
    // Scanning
    // ------------------------------------------------------------------

    private static IReadOnlyList<DiscoveredDevice> DoScan()
    {
        // Names are compared ordinally and case-sensitively. A device that exposes an input port
        // and an output port both named "Vendor Pad" therefore produces one entry, taken from the
        // input loop.
        var seen = new HashSet<string>();
        var results = new List<DiscoveredDevice>();

        // MIDI input ports
        var numIn = NativeMethods.MidiInGetNumDevs();
        for (uint i = 0; i < numIn; i++)
        {
            var caps = new NativeMethods.MidiInCaps();
            // A nonzero result is a WinMM error code, so that port is skipped rather than aborting
            // the whole scan.
            if (NativeMethods.MidiInGetDevCaps(i, ref caps, (uint)Marshal.SizeOf<NativeMethods.MidiInCaps>()) != 0)
                continue;
            // Any trailing NUL characters left from the fixed-size name buffer are removed so that
            // equal names compare equal as set keys.
            var name = caps.szPname.TrimEnd('\0');
            if (seen.Add(name))
                results.Add(BuildDevice(name));
        }

        // MIDI output ports
        var numOut = NativeMethods.MidiOutGetNumDevs();
        for (uint i = 0; i < numOut; i++)
        {
            var caps = new NativeMethods.MidiOutCaps();
            if (NativeMethods.MidiOutGetDevCaps(i, ref caps, (uint)Marshal.SizeOf<NativeMethods.MidiOutCaps>()) != 0)
                continue;
            var name = caps.szPname.TrimEnd('\0');
            if (seen.Add(name))
                results.Add(BuildDevice(name));
        }

        return results;
    }

    private static DiscoveredDevice BuildDevice(string name)
    {
        var (manufacturer, model) = SplitManufacturerModel(name);
        // The fingerprint depends only on the port name. Two identical units reporting the same
        // name would share it, and DoScan has already merged them into one entry.
        var fingerprint = DeviceFingerprint.From("midi", name);
        var metadata = DeviceMetadata.Empty
            .With("manufacturer", manufacturer)
            .With("model", model)
            .With("connectionType", "MIDI")
            .With("protocol", "MIDI")
            .With("transport", "WinMM");

        return new DiscoveredDevice(
            "Midi",
            fingerprint,
            manufacturer,
            model,
            DeviceCategory.Controller,
            metadata);
    }

    /// <summary>
    /// Windows MIDI port names are usually "Vendor Model" (e.g. "Arturia BeatStep").
    /// Splits on the first space; falls back to Unknown if there is no space.
    /// </summary>
    private static (string Manufacturer, string Model) SplitManufacturerModel(string name)
    {
        // Because the index must be greater than zero, a name starting with a space falls to the
        // Unknown branch. For example, "Vendor Pad Mk2" gives ("Vendor", "Pad Mk2"), and
        // "Loopback" gives ("Unknown", "Loopback").
        var firstSpace = name.IndexOf(' ');
        return firstSpace > 0
            ? (name[..firstSpace], name[(firstSpace + 1)..])
            : ("Unknown", name);
    }

    // ------------------------------------------------------------------
    // WinMM P/Invoke
    // ------------------------------------------------------------------

    private static class NativeMethods
    {
        [DllImport("winmm.dll", EntryPoint = "midiInGetNumDevs")]
        public static extern uint MidiInGetNumDevs();

        [DllImport("winmm.dll", EntryPoint = "midiInGetDevCapsW", CharSet = CharSet.Unicode)]
        public static extern uint MidiInGetDevCaps(uint uDeviceID, ref MidiInCaps pmic, uint cbmic);

        [DllImport("winmm.dll", EntryPoint = "midiOutGetNumDevs")]
        public static extern uint MidiOutGetNumDevs();

        [DllImport("winmm.dll", EntryPoint = "midiOutGetDevCapsW", CharSet = CharSet.Unicode)]
        public static extern uint MidiOutGetDevCaps(uint uDeviceID, ref MidiOutCaps pmoc, uint cbmoc);

        /// <summary>
        /// Sequential layout with Unicode strings mirrors the wide-character caps struct. The field
        /// order and the 32-character name set the size passed as cbmic, so reordering fields would
        /// misplace the data the native call writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MidiInCaps
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;

            public uint dwSupport;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MidiOutCaps
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;

            /// <summary>
            /// These output-only fields sit between the name and dwSupport, which is why output
            /// ports need their own struct rather than MidiInCaps.
            /// </summary>
            public ushort wTechnology;
            public ushort wVoices;
            public ushort wNotes;
            public ushort wChannelMask;
            public uint dwSupport;
        }
    }
}
