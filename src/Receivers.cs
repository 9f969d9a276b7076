using System.Text;
using Android.Content;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.VelneMex.iSMP.Droid.BRReceiver
{
    /// <summary>
    /// Hears the PclService's STATE_CHANGED broadcasts and hands the companion's state to its
    /// EAManagement: CONNECTED gives Connected, any other state Disconnected.
    /// </summary>
    public class ConnectionStateReceiver : BroadcastReceiver
    {
        private readonly EAManagement eam;

        public ConnectionStateReceiver(EAManagement eaManagement)
        {
            eam = eaManagement;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            eam.UpdateConnectionStatusAndNotifyIfChanged(intent.GetStringExtra("state") == "CONNECTED"
                ? ConnectionStatus.Connected
                : ConnectionStatus.Disconnected);
        }
    }

    /// <summary>
    /// Hears the companion's barcode broadcasts and raises BarcodeDataReceived with each scanned
    /// barcode as text.
    /// </summary>
    public class MyBRReceiver : BroadcastReceiver
    {
        public static class ActionList
        {
            public const string BarcodeEvent = "com.ingenico.pclservice.action.BARCODE_EVENT";
            public const string BarcodeClosed = "com.ingenico.pclservice.action.BARCODE_CLOSED";
        }

        public event BarcodeEventHandler BarcodeDataReceived;

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == ActionList.BarcodeEvent)
            {
                BarcodeDataReceived?.Invoke(Encoding.ASCII.GetString(intent.GetByteArrayExtra("barcode")));
            }
        }
    }
}
