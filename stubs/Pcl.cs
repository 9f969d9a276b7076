// Stand-in for the PCL utilities and service that reach the companion terminal over Bluetooth. The
// companion is a device: its pairing is a static list, and the service is connected when the pairing
// file holds an activated companion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Com.Ingenico.Pclutilities;

namespace Com.Ingenico.Pclutilities
{
    /// <summary>
    /// Lists the paired companions of the package's pairing file.
    /// </summary>
    public class PclUtilities
    {
        /// <summary>
        /// The companions paired in the device's Bluetooth settings, by name and address.
        /// </summary>
        public static readonly List<(string Name, string Address)> BluetoothPairings = new List<(string, string)>();

        private readonly string pairingFile;

        public PclUtilities(Context context, string packageName, string fileName)
        {
            pairingFile = PairingFile(packageName, fileName);
        }

        public ICollection<BluetoothCompanion> PairedCompanions =>
            BluetoothPairings.Select(p => new BluetoothCompanion(p.Name, p.Address, pairingFile)).ToList();

        internal static string PairingFile(string packageName, string fileName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), packageName, fileName);
        }

        /// <summary>
        /// A paired companion; activating it makes it the one that the PclService connects to.
        /// </summary>
        public class BluetoothCompanion
        {
            private readonly string address;
            private readonly string pairingFile;

            internal BluetoothCompanion(string name, string address, string pairingFile)
            {
                Name = name;
                this.address = address;
                this.pairingFile = pairingFile;
            }

            public string Name { get; }

            public void Activate()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pairingFile));
                File.WriteAllText(pairingFile, address);
            }
        }
    }
}

namespace Com.Ingenico.Pclservice
{
    /// <summary>
    /// The service that holds the link to the activated companion and its barcode reader.
    /// </summary>
    public class PclService : Service
    {
        private static PclService bound;

        private bool companionConnected;

        private bool barcodeOpen;

        public override IBinder OnBind(Intent intent)
        {
            string pairingFile = PclUtilities.PairingFile(intent.GetStringExtra("PACKAGE_NAME"), intent.GetStringExtra("FILE_NAME"));
            companionConnected = File.Exists(pairingFile) && File.ReadAllText(pairingFile).Length > 0;
            bound = this;
            Intent state = new Intent("com.ingenico.pclservice.intent.action.STATE_CHANGED");
            state.PutExtra("state", companionConnected ? "CONNECTED" : "DISCONNECTED");
            SendBroadcast(state);
            return new LocalBinder(this);
        }

        /// <summary>
        /// The companion's scan trigger: while its reader is open, the barcode goes out as a broadcast.
        /// </summary>
        public static void Scan(string barcode)
        {
            if (bound != null && bound.barcodeOpen)
            {
                Intent scanned = new Intent("com.ingenico.pclservice.action.BARCODE_EVENT");
                scanned.PutExtra("barcode", Encoding.ASCII.GetBytes(barcode));
                bound.SendBroadcast(scanned);
            }
        }

        public void AddDynamicBridge(int port, int direction)
        {
            // No companion network to bridge without the device.
        }

        public void AddDynamicBridgeLocal(int port, int direction)
        {
            // No companion network to bridge without the device.
        }

        public bool ServerStatus(byte[] result)
        {
            result[0] = companionConnected ? (byte)0x10 : (byte)0;
            return true;
        }

        public void OpenBarcode(byte[] result)
        {
            barcodeOpen = companionConnected;
            result[0] = barcodeOpen ? (byte)0 : (byte)1;
        }

        public void CloseBarcode(byte[] result)
        {
            barcodeOpen = false;
            result[0] = 0;
        }

        public void BcrSetReaderMode(int mode, byte[] result)
        {
            result[0] = barcodeOpen ? (byte)0 : (byte)1;
        }

        public class LocalBinder : Binder
        {
            public LocalBinder(PclService service)
            {
                Service = service;
            }

            public PclService Service { get; }
        }
    }
}
