/*
 * Receives the bind callbacks for PclService and wraps the calls the plugin makes on that service.
 * When the service connects, it stores the service and adds dynamic bridges with fixed arguments;
 * if that throws, it logs the error instead of failing. On disconnect the service reference is
 * cleared. The barcode methods register a broadcast receiver on the service and pass reader
 * commands through, and isCompanionConnected maps the service's server status onto a
 * ConnectionStatus.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Com.Ingenico.Pclservice;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.VelneMex.iSMP.Droid.BRReceiver;

namespace MelveDex.Plugin.VelneMex.iSMP.Droid
{
    public class PclServiceConnection : Java.Lang.Object, IServiceConnection
    {
        /// <summary>
        /// Null until OnServiceConnected runs, and null again after OnServiceDisconnected.
        /// </summary>
        public PclService pclService;
        /// <summary>
        /// Non-null only while a barcode receiver is registered on the service; the init and
        /// release methods use it as their guard.
        /// </summary>
        MyBRReceiver brReceiver;

        EAManagement eam;

        internal PclServiceConnection(EAManagement eaManagement)
        {
            eam = eaManagement;
        }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            eam.Log(LoggingLevel.TRACE, "PclService callback - onServiceConnected");
            // The binder is cast to the service's LocalBinder to reach the service instance
            // directly; the cast throws for any other binder type.
            pclService = ((PclService.LocalBinder)service).Service;

            // If adding the bridges fails, the service reference set above is still kept, so the
            // connection stays usable.
            try
            {
                pclService.AddDynamicBridge(443, 1);
                pclService.AddDynamicBridge(9999, 1);
                pclService.AddDynamicBridge(9034, 1);
                pclService.AddDynamicBridge(9046, 1);
                pclService.AddDynamicBridge(9039, 1);

                pclService.AddDynamicBridgeLocal(9599, 0);
                eam.Log(LoggingLevel.TRACE, "PclService - Dynamic bridges added");
            }
            catch (Exception e)
            {
                eam.Log(LoggingLevel.WARN, "Adding dynamic bridge failed: " + e.Message);
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            eam.Log(LoggingLevel.TRACE, "PclService callback - onServiceDisconnected");
            pclService = null;
        }

        public void InitBarcodeReceiver(BarcodeEventHandler OnBarcodeScanned)
        {
            eam.Log(LoggingLevel.TRACE, "PclService.InitBarcodeReceiver");
            // Calls made while a receiver already exists do nothing, so a handler passed in a
            // later call is not attached.
            if (brReceiver == null)
            {
                brReceiver = new MyBRReceiver();

                IntentFilter filter = new IntentFilter(MyBRReceiver.ActionList.BarcodeEvent);
                filter.AddAction(MyBRReceiver.ActionList.BarcodeClosed);

                pclService.RegisterReceiver(brReceiver, filter);

                brReceiver.BarcodeDataReceived += OnBarcodeScanned;
            }
        }

        public void SetBarcodeReaderMode(int mode, byte[] result)
        {
            eam.Log(LoggingLevel.TRACE, "PclService.SetBarcodeReaderMode");
            pclService.BcrSetReaderMode(mode, result);
        }

        public void ReleaseBarcodeReceiver()
        {
            eam.Log(LoggingLevel.TRACE, "PclService.ReleaseBarcodeReceiver");
            if (brReceiver != null)
            {
                try
                {
                    // One-byte buffer that the service writes its result into; this method does
                    // not read it.
                    byte[] result = new byte[1];
                    pclService.CloseBarcode(result);
                }
                catch (Exception e)
                {
                    eam.Log(LoggingLevel.ERROR, e.Message);
                    // Throwing here skips the unregister, so brReceiver stays set and a later call
                    // tries the close again.
                    throw new BarcodeException(BarcodeException.BRErrorCode.BC_RELEASE_BARCODE_RECEIVER_FAILED, e.Message);
                }
                pclService.UnregisterReceiver(brReceiver);
                brReceiver = null;
            }
        }
        public bool OpenBarcode()
        {
            eam.Log(LoggingLevel.TRACE, "PclService.OpenBarcode");
            if (pclService != null)
            {
                byte[] result = new byte[1];
                try
                {
                    pclService.OpenBarcode(result);

                    // Any non-zero result byte returns false, and an exception from the service
                    // becomes a BarcodeException.
                    if (result[0] != 0)
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    eam.Log(LoggingLevel.ERROR, e.Message);
                    throw new BarcodeException(BarcodeException.BRErrorCode.BC_RELEASE_BARCODE_RECEIVER_FAILED, e.Message);
                }
                return true;
            }
            else
                throw new BarcodeException(BarcodeException.BRErrorCode.BC_PCLSERVICE_UNAVAILABLE, "Cannot open PCL service");
        }

        public ConnectionStatus isCompanionConnected()
        {
            eam.Log(LoggingLevel.TRACE, "isCompanionConnected - entered");
            ConnectionStatus status = ConnectionStatus.Disconnected;
            if (pclService != null)
            {
                byte[] result = new byte[1];
                // The status is Connected only when ServerStatus returns true and writes 0x10 into
                // the first byte; a false return, any other byte or a missing service all give
                // Disconnected.
                if (pclService.ServerStatus(result) && (result[0] == 0x10))
                {
                    status = ConnectionStatus.Connected;
                }
            }
            eam.Log(LoggingLevel.TRACE, $"Companion is {status}");

            return status;
        }
    }
}
