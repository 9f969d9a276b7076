/*
 * Runs EAManagement on both connection paths, as the host app would. Create writes the settings
 * under a fresh id and constructs the management, and Heard records every status it raises. Each
 * test then checks the statuses, progress messages, scanned barcodes or exceptions it expects. The
 * terminal, the pairings and the Android services come from the Stubs, Pcl and Android types. The
 * pairings and services are shared by the whole process, so each Bluetooth test first resets the
 * pairings through PairCompanion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Com.Ingenico.Pclservice;
using Com.Ingenico.Pclutilities;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.VelneMex.iSMP;
using MelveDex.Plugin.VelneMex.iSMP.Droid;
using Stubs;
using Xunit;

/// <summary>
/// Drives the plug-in as the host app does: settings first, then new EAManagement(id).
/// </summary>
public class PluginTests
{
    /// <summary>
    /// The folder is chosen through XDG_DATA_HOME, which .NET reads for LocalApplicationData on
    /// Linux. It must be set before any SettingsService or PairingFile builds a path.
    /// </summary>
    static PluginTests()
    {
        // Settings and pairing files go to a folder of this run's own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    /// <summary>
    /// A new Guid for each call keeps every test's settings file and pairing folder apart, even
    /// though Application.Context and the pairings are static. An omitted address or port is stored
    /// as null, and DAL.Init reads a null port as 0.
    /// </summary>
    private static EAManagement Create(string connectionType, string address = null, string port = null)
    {
        string id = Guid.NewGuid().ToString();
        SettingsService settings = new SettingsService($"MelveDex.Plugin.VelneMex-{id}");
        settings.SetValue(SettingType.ConnectionEAType, connectionType);
        settings.SetValue(SettingType.TerminalIPAddress, address);
        settings.SetValue(SettingType.TerminalPort, port);
        Application.Context = new Context { PackageName = id };
        return new EAManagement(id);
    }

    /// <summary>
    /// Call this before InitAsync so that statuses raised during Init are caught, in the order they
    /// were raised.
    /// </summary>
    private static List<ConnectionStatus> Heard(EAManagement eam)
    {
        List<ConnectionStatus> heard = new List<ConnectionStatus>();
        eam.ConnectionStatusChanged += (sender, status) => heard.Add(status);
        return heard;
    }

    /// <summary>
    /// BluetoothPairings is static, so clearing it keeps one test's companion from leaking into the
    /// next.
    /// </summary>
    private static void PairCompanion(bool paired)
    {
        PclUtilities.BluetoothPairings.Clear();
        if (paired)
        {
            PclUtilities.BluetoothPairings.Add(("Companion", "00:11:22:33:44:55"));
        }
    }

    [Fact]
    public async Task TcpIpConnectsOnceAndTerminates()
    {
        using TcpTerminal terminal = new TcpTerminal();
        EAManagement eam = Create("TCPIP", terminal.Address, terminal.Port.ToString());
        List<ConnectionStatus> heard = Heard(eam);
        List<string> progress = new List<string>();
        eam.ProgressUpdated += (sender, message) => progress.Add(message);

        await eam.InitAsync();
        // The second InitAsync must raise no second Connected: heard is expected to hold exactly
        // one Connected and one Disconnected.
        await eam.InitAsync();
        Assert.Equal(ConnectionStatus.Connected, await eam.GetConnectionStatusAsync());
        Assert.NotEmpty(progress);
        await eam.TerminateAsync();

        Assert.Equal(new[] { ConnectionStatus.Connected, ConnectionStatus.Disconnected }, heard);
    }

    [Fact]
    public async Task TcpIpPingFailureStaysUnknownUntilForegroundFindsTheTerminal()
    {
        // Starting a terminal finds a free port, and disposing it leaves that port refusing
        // connections, so the ping in Init fails.
        TcpTerminal gone = new TcpTerminal();
        int port = gone.Port;
        EAManagement eam = Create("TCPIP", gone.Address, port.ToString());
        gone.Dispose();
        List<ConnectionStatus> heard = Heard(eam);

        await eam.InitAsync();
        // A failed ping leaves the status Unknown and raises no event.
        Assert.Equal(ConnectionStatus.Unknown, await eam.GetConnectionStatusAsync());
        Assert.Empty(heard);

        using TcpTerminal terminal = new TcpTerminal(port);
        TaskCompletionSource<ConnectionStatus> changed = new TaskCompletionSource<ConnectionStatus>();
        // EnteringForegroundAsync returns void before its check ends, so the test waits on the
        // first status it hears. TrySetResult ignores any later status.
        eam.ConnectionStatusChanged += (sender, status) => changed.TrySetResult(status);
        eam.EnteringForegroundAsync();
        Assert.Equal(ConnectionStatus.Connected, await changed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task InitFailureThatIsNoEngineExceptionIsWrapped()
    {
        // Convert.ToInt32 in DAL.Init throws FormatException on this port. The test expects that
        // exception to be wrapped in an EAException with EASWITCH_CONNECTION_FAILED.
        EAManagement eam = Create("TCPIP", "localhost", "not a port");

        EAException e = await Assert.ThrowsAsync<EAException>(eam.InitAsync);

        Assert.Equal(EAException.EAErrorCode.EASWITCH_CONNECTION_FAILED, e.Code);
        Assert.IsType<FormatException>(e.InnerException);
    }

    [Fact]
    public async Task BluetoothConnectsThroughTheStateBroadcastAndTerminates()
    {
        PairCompanion(true);
        EAManagement eam = Create("Bluetooth");
        List<ConnectionStatus> heard = Heard(eam);

        await eam.InitAsync();
        // Connected is heard before InitAsync returns, because here OnBind sends STATE_CHANGED,
        // and SendBroadcast delivers it, on the calling thread.
        Assert.Equal(new[] { ConnectionStatus.Connected }, heard);
        Assert.Equal(ConnectionStatus.Connected, await eam.GetConnectionStatusAsync());
        await eam.TerminateAsync();

        Assert.Equal(new[] { ConnectionStatus.Connected, ConnectionStatus.Disconnected }, heard);
    }

    [Fact]
    public async Task BluetoothWithNoCompanionPairedIsDisconnected()
    {
        // With no pairings, Activate can never run, so no pairing file exists for this fresh
        // package name and OnBind reports DISCONNECTED.
        PairCompanion(false);
        EAManagement eam = Create("Bluetooth");
        List<ConnectionStatus> heard = Heard(eam);

        await eam.InitAsync();
        await eam.InitAsync();

        Assert.Equal(ConnectionStatus.Disconnected, await eam.GetConnectionStatusAsync());
        await eam.TerminateAsync();
        // A second TerminateAsync must not throw, although UnregisterReceiver throws for a
        // receiver it no longer holds.
        await eam.TerminateAsync();

        // No receiver of the terminated instance hears another client's connection.
        PairCompanion(true);
        // SendBroadcast reaches every registered receiver in the process, so a receiver left over
        // from eam would add this client's Connected to heard.
        EAManagement other = Create("Bluetooth");
        await other.InitAsync();
        await other.TerminateAsync();
        Assert.Equal(new[] { ConnectionStatus.Disconnected }, heard);
    }

    [Fact]
    public async Task ScannedBarcodesReachTheHandlerUntilBackground()
    {
        PairCompanion(true);
        EAManagement eam = Create("Bluetooth");
        await eam.InitAsync();
        IBarcodeReaderService reader = eam.GetBarcodeReaderService();
        List<string> scanned = new List<string>();

        Assert.True(reader.Open(scanned.Add));
        reader.SetMode(1);
        PclService.Scan("4006381333931");
        // Once the app goes to the background, the second scan must not reach the handler.
        eam.EnteringBackgroundAsync();
        PclService.Scan("9780201379624");
        await eam.TerminateAsync();

        Assert.Equal(new[] { "4006381333931" }, scanned);
    }

    [Fact]
    public void BarcodeReaderIsUnavailableOnTcpIp()
    {
        EAManagement eam = Create("TCPIP");

        // No InitAsync is needed: BarcodeReader.Connection throws BC_PCLSERVICE_UNAVAILABLE
        // whenever the management holds no PclService connection.
        BarcodeException e = Assert.Throws<BarcodeException>(() => eam.GetBarcodeReaderService().Open(barcode => { }));

        Assert.Equal(BarcodeException.BRErrorCode.BC_PCLSERVICE_UNAVAILABLE, e.Code);
    }

    [Fact]
    public void SettingsDefaultToBluetoothAndKeepTheHostsChoice()
    {
        string id = Guid.NewGuid().ToString();
        SettingsService host = new SettingsService($"MelveDex.Plugin.VelneMex-{id}");

        // Constructing EAManagement, with no InitAsync, already writes the Bluetooth default. The
        // second construction keeps the TCPIP value set by the host, as CreateSettings only fills
        // a null value.
        new EAManagement(id);
        Assert.Equal(ConnectionType.Bluetooth, host.GetValueConnectionType(SettingType.ConnectionEAType));
        host.SetValue(SettingType.ConnectionEAType, "TCPIP");
        new EAManagement(id);
        Assert.Equal(ConnectionType.TCPIP, host.GetValueConnectionType(SettingType.ConnectionEAType));
    }

    [Fact]
    public void PingReplyCountsAsConnectedOnlyWithConnectedStatus()
    {
        Assert.Equal("{\"Command\":\"Ping\"}", RequestBuilder.CreatePingRequest());
        Assert.True(ResponseBuilder.IsConnected("{\"Command\":\"Ping\",\"Status\":\"Connected\"}"));
        // A Ping reply counts as connected only when Status is exactly "Connected".
        Assert.False(ResponseBuilder.IsConnected("{\"Command\":\"Ping\",\"Status\":\"Busy\"}"));
    }
}
