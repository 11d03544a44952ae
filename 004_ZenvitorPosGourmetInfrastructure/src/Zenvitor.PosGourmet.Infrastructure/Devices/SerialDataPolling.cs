using System.IO.Ports;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Mono never raises SerialPort.DataReceived: there a background loop raises the handler while bytes wait
/// and the port stays open. On .NET the event itself does it and nothing is started.</summary>
internal static class SerialDataPolling
{
    public static void Start(SerialPort port, SerialDataReceivedEventHandler handler)
    {
        if (Type.GetType("Mono.Runtime") is null) return;
        new Thread(() =>
        {
            try
            {
                while (port.IsOpen)
                    if (port.BytesToRead > 0) handler(port, null!);
                    else Thread.Sleep(20);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or ObjectDisposedException) { }
        }) { IsBackground = true, Name = "SerialPort.DataReceived" }.Start();
    }
}
