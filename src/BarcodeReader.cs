using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.VelneMex.iSMP.Droid.HW
{
    /// <summary>
    /// The companion's barcode reader, reached through the EAManagement's PclService connection.
    /// On the TCP/IP path there is no such connection, and each call throws BC_PCLSERVICE_UNAVAILABLE.
    /// </summary>
    public class BarcodeReader : IBarcodeReaderService
    {
        private readonly EAManagement eam;

        public BarcodeReader(EAManagement eaManagement)
        {
            eam = eaManagement;
        }

        private PclServiceConnection Connection => eam.pclServiceConnection
            ?? throw new BarcodeException(BarcodeException.BRErrorCode.BC_PCLSERVICE_UNAVAILABLE, "No PclService connection");

        public bool Open(BarcodeEventHandler onBarcodeScanned)
        {
            PclServiceConnection connection = Connection;
            if (!connection.OpenBarcode())
            {
                return false;
            }
            connection.InitBarcodeReceiver(onBarcodeScanned);
            return true;
        }

        public void SetMode(int mode)
        {
            Connection.SetBarcodeReaderMode(mode, new byte[1]);
        }

        public void Close()
        {
            Connection.ReleaseBarcodeReceiver();
        }
    }
}
