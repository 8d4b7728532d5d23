/*
 * Declares sequential Unicode-layout mirrors of the Windows multimedia wave input and output
 * capability records, and the winmm.dll entry points that count wave devices and fill one record
 * per device id.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct WaveInCaps
{
    public ushort wMid;
    public ushort wPid;
    public uint vDriverVersion;
    /// <summary>
    /// ByValTStr with SizeConst 32 marshals an inline buffer of 32 UTF-16 characters, and the
    /// managed string ends at the first null inside it.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string szPname;
    public uint dwFormats;
    public ushort wChannels;
    public ushort wReserved1;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct WaveOutCaps
{
    public ushort wMid;
    public ushort wPid;
    public uint vDriverVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string szPname;
    public uint dwFormats;
    public ushort wChannels;
    public ushort wReserved1;
    /// <summary>
    /// Only the output record has dwSupport, so the two structs differ in size and cannot be
    /// swapped.
    /// </summary>
    public uint dwSupport;
}

internal static class WinMm
{
    [DllImport("winmm.dll")]
    public static extern int waveInGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    public static extern int waveInGetDevCapsW(nint uDeviceID, ref WaveInCaps pwic, int cbwic);

    [DllImport("winmm.dll")]
    public static extern int waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    public static extern int waveOutGetDevCapsW(nint uDeviceID, ref WaveOutCaps pwoc, int cbwoc);
}
