using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Zenvitor.PosGourmet.Tests.Support;

namespace Zenvitor.PosGourmet.Tests.Online;

/// <summary>
/// A serial device's cable as stubs/devices/serial-pair.sh makes it (a socat pty pair), started for one test and
/// stopped after: the code opens <see cref="Port"/>; the test is the device at the other end, reading what the code
/// wrote and writing what the device would send. Mono opens a pty as a serial port only with stubs/devices'
/// libptyserial.so preloaded (LD_PRELOAD, see stubs/devices/ptyserial.c).
/// </summary>
internal sealed class SerialPair : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly Process _socat;
    private readonly FileStream _device, _reader;
    private readonly MemoryStream _received = new();

    public SerialPair()
    {
        // Checked before socat starts, so a run without the preload fails here with its reason and
        // not later as an error opening the port.
        Assert.True(File.ReadAllText("/proc/self/maps").Contains("libptyserial.so"),
            "Run the tests with LD_PRELOAD=<the libptyserial.so stubs/devices/build.sh makes>: Mono cannot open a pty as a serial port without it.");
        _socat = Process.Start(new ProcessStartInfo("bash", $"\"{Script()}\" \"{Port}\" \"{_folder.File("device")}\"") { UseShellExecute = false })!;
        // socat creates both pty links on its own schedule, so this polls for them for up to 10
        // seconds.
        for (var until = DateTime.UtcNow.AddSeconds(10); !File.Exists(Port) || !File.Exists(_folder.File("device")); Thread.Sleep(20))
            if (DateTime.UtcNow > until) throw new TimeoutException("socat did not make the pty pair.");
        // The device end gets two handles: this one only writes and the next one only reads. A
        // buffer size of 1 means bytes reach the pty on each write and read, not when a FileStream
        // buffer fills.
        _device = new FileStream(_folder.File("device"), FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        _reader = new FileStream(_folder.File("device"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        // This background thread drains the device end into _received all the time, so bytes the
        // code writes are kept even while the test is not in Received. It ends when a read returns
        // 0 or fails on disposal.
        new Thread(() =>
        {
            var buffer = new byte[256];
            try { for (int read; (read = _reader.Read(buffer, 0, buffer.Length)) > 0;) lock (_received) _received.Write(buffer, 0, read); }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>The port name the code is given.</summary>
    public string Port => _folder.File("pos");

    /// <summary>What the device sends.</summary>
    public void Send(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        _device.Write(bytes, 0, bytes.Length);
        _device.Flush();
    }

    /// <summary>Waits for what the code wrote until it holds, and takes it.</summary>
    public byte[] Received(Func<byte[], bool> complete, int milliseconds = 5000)
    {
        // Returns once complete holds or the time runs out. On timeout it returns whatever has
        // arrived, which may be nothing, and the caller's assertion reports it. Clearing the
        // buffer means the next call sees only later bytes.
        for (var until = DateTime.UtcNow.AddMilliseconds(milliseconds); ; Thread.Sleep(20))
            lock (_received)
                if (complete(_received.ToArray()) || DateTime.UtcNow > until)
                {
                    var bytes = _received.ToArray();
                    _received.SetLength(0);
                    return bytes;
                }
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when socat has already exited. socat is stopped
        // before the streams are disposed.
        try { _socat.Kill(); _socat.WaitForExit(5000); } catch (InvalidOperationException) { }
        _device.Dispose();
        _reader.Dispose();
        _socat.Dispose();
        _folder.Dispose();
    }

    /// <summary>
    /// CallerFilePath is this source file's path at compile time, so the script is found from the
    /// source tree: Online, then the test project, then tests, then the root's stubs/devices.
    /// </summary>
    private static string Script([CallerFilePath] string source = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "..", "stubs", "devices", "serial-pair.sh"));
}
