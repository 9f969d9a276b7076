// Does the host app's part: chooses the path in the settings, then drives the plug-in through
// IEAManagement and IMobile. Usage: dotnet run --project example -- TCPIP|Bluetooth [barcode...]
using System;
using System.Linq;
using System.Threading.Tasks;
using Com.Ingenico.Pclservice;
using Com.Ingenico.Pclutilities;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.VelneMex.iSMP;
using MelveDex.Plugin.VelneMex.iSMP.Droid;
using Stubs;

using TcpTerminal terminal = new TcpTerminal();
SettingsService settings = new SettingsService("MelveDex.Plugin.VelneMex-example");
settings.SetValue(SettingType.ConnectionEAType, args[0]);
settings.SetValue(SettingType.TerminalIPAddress, terminal.Address);
settings.SetValue(SettingType.TerminalPort, terminal.Port.ToString());
PclUtilities.BluetoothPairings.Add(("Companion", "00:11:22:33:44:55"));

EAManagement eam = new EAManagement("example");
eam.ConnectionStatusChanged += (sender, status) => Console.WriteLine($"> Status changed: {status}");
eam.ProgressUpdated += (sender, message) => Console.WriteLine($"> Progress: {message}");

await eam.InitAsync();
Console.WriteLine($"> Status: {await eam.GetConnectionStatusAsync()}");
Console.WriteLine($"> EFT: {eam.GetEFT()}");
try
{
    IBarcodeReaderService reader = eam.GetBarcodeReaderService();
    Console.WriteLine($"> Barcode reader opened: {reader.Open(barcode => Console.WriteLine($"> Scanned: {barcode}"))}");
    reader.SetMode(1);
    foreach (string barcode in args.Skip(1))
    {
        PclService.Scan(barcode);
    }
    reader.Close();
    Console.WriteLine("> Barcode reader closed");
}
catch (BarcodeException e)
{
    Console.WriteLine($"> BarcodeException: {e.Code}");
}
eam.EnteringBackgroundAsync();
eam.EnteringForegroundAsync();
// The app stays in the foreground a moment while the status is checked again.
await Task.Delay(500);
await eam.ReconnectAsync();
Console.WriteLine("> Reconnected");
await eam.TerminateAsync();
Console.WriteLine("> Terminated");
