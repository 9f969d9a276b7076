/*
 * Manages the app's link to a payment terminal on Android, either over TCP/IP or through a
 * Bluetooth companion reached via a bound PclService. InitAsync reads the connection type from
 * settings. On the Bluetooth path it registers a state-change receiver, activates the first paired
 * companion and binds the service. It then initialises the data access layer for both types, and
 * for TCP/IP it pings the terminal to set the status. The shared connectionStatus field changes
 * only through UpdateConnectionStatusAndNotifyIfChanged, which raises the change event;
 * TerminateAsync undoes the setup, and the background and foreground hooks release the barcode
 * receiver and restart the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.VelneMex.iSMP;
using MelveDex.Plugin.VelneMex.iSMP.Droid;
using MelveDex.Plugin.VelneMex.iSMP.Droid.BRReceiver;
using MelveDex.Plugin.VelneMex.iSMP.Droid.HW;
using MelveDex.Plugin.Velnemex.Switch;
using Newtonsoft.Json;
using Com.Ingenico.Pclservice;
using Com.Ingenico.Pclutilities;
using static Com.Ingenico.Pclutilities.PclUtilities;
using System.Threading.Tasks;
using MelveDex.Plugin.VelneMex.iSMP.Droid.Communcation;

namespace MelveDex.Plugin.VelneMex.iSMP.Droid
{
    public class EAManagement : EAManagementSwitch, IEAManagement, IMobile
    {
        /// <summary>
        /// The same file name goes both to PclUtilities, when paired companions are looked up, and
        /// to the service intent, so both are handed one file.
        /// </summary>
        private const string FILE_NAME = "pairing_addr.txt";

        /// <summary>
        /// Receiver for the service's STATE_CHANGED broadcast, kept so it can be unregistered on a
        /// later InitAsync or on TerminateAsync.
        /// </summary>
        private ConnectionStateReceiver csr;

        /// <summary>
        /// Kept after binding so EnteringForegroundAsync can start the same service again; it stays
        /// null until BindToPclService has run.
        /// </summary>
        private Intent intent;

        internal PclServiceConnection pclServiceConnection { get; set; }

        private Context appContext;

        /// <summary>
        /// Records whether BindService succeeded, so the connection is unbound only when a binding
        /// actually exists.
        /// </summary>
        private bool IsBoundToPclService { get; set; }
        /// <summary>
        /// Refreshed from settings on every InitAsync and used by every method below to pick
        /// between the TCP/IP and Bluetooth paths.
        /// </summary>
        private bool IsTCPIPConnection { get; set;}

        #region Constructor

        internal EAManagement(IDAL dal, ISettingsService settingsService)
            : base(dal, settingsService)
        {
            Settings.CreateSettings(settingsService);
        }

        /// <summary>
        /// The settings store is named from the id, so instances created with different ids keep
        /// separate settings.
        /// </summary>
        public EAManagement(string id)
            : this(new DAL(), new SettingsService($"MelveDex.Plugin.VelneMex-{id}"))
        {
        }

        #endregion

        public async override Task InitAsync()
        {
            Log(LoggingLevel.TRACE, "InitAsync()");
            Log(LoggingLevel.TRACE, "Plugin: VelneMex Android");

            // Read before the Connected check, so the connection type is refreshed even when
            // InitAsync returns early.
            IsTCPIPConnection = settingsService.GetValueConnectionType(SettingType.ConnectionEAType).Equals(ConnectionType.TCPIP);

            // Calling InitAsync again while already connected changes nothing else.
            if (connectionStatus == ConnectionStatus.Connected)
            {
                return;
            }
            try
            {
                if (!IsTCPIPConnection)
                {
                    // Bluetooth setup runs on a pool thread, and appContext is only assigned here,
                    // so the methods that use it depend on a Bluetooth InitAsync having run first.
                    await Task.Run(() =>
                    {
                        appContext = Android.App.Application.Context;

                        RegisterToConnectionEvent();

                        //Initiate the Pairing
                        ActivateCompanion();

                        //Establish communication with the companion
                        BindToPclService();
                    });
                }

                // The data access layer is initialised for both connection types, but only TCP/IP
                // probes the status here; on the Bluetooth path the status is left to later calls.
                await Task.Run(async () =>
                {
                    await dal.Init(settingsService);

                    if (IsTCPIPConnection)
                    {
                        await GetConnectionStatusAsync();
                    }
                });                
            }
            catch (Exception ex)
            {
                // EngineException passes through unchanged; any other failure is wrapped as a
                // connection failure, with the original kept as the inner exception.
                if (ex is EngineException)
                {
                    throw;
                }

                throw new EAException(EAException.EAErrorCode.EASWITCH_CONNECTION_FAILED, "Error thrown when trying to establish a connection: message=" + ex.Message, ex);
            }
        }

        private void RegisterToConnectionEvent()
        {
            // A receiver left by an earlier InitAsync that never reached Connected is released first.
            if (csr != null)
            {
                appContext.UnregisterReceiver(csr);
            }
            csr = new ConnectionStateReceiver(this);
            appContext.RegisterReceiver(csr, new IntentFilter("com.ingenico.pclservice.intent.action.STATE_CHANGED"));
        }

        private void BindToPclService()
        {
            // Any earlier binding is released before a new connection object replaces it, because
            // otherwise the old binding would remain with no reference left to unbind it.
            if (IsBoundToPclService)
            {
                appContext.UnbindService(pclServiceConnection);
            }
            pclServiceConnection = new PclServiceConnection(this);

            try
            {
                // Looper.Prepare throws when the current thread already has a looper, so that case
                // is only logged and binding goes on.
                Looper.Prepare();
            }
            catch (Exception e)
            {
                Log(LoggingLevel.ERROR, e.Message);
            }

            //Run the service
            intent = new Intent(appContext, typeof(PclService));
            intent.PutExtra("PACKAGE_NAME", appContext.PackageName);
            intent.PutExtra("FILE_NAME", FILE_NAME);

            // BindService returns false when binding fails; the flag then stays false, so
            // TerminateAsync skips the unbind.
            IsBoundToPclService = appContext.BindService(intent, pclServiceConnection, Bind.AutoCreate);

            if (IsBoundToPclService)
            {
                Log(LoggingLevel.TRACE, "PclService is now bound and ready");
            }
            else
            {
                Log(LoggingLevel.WARN, "Failed to bind to PclService");
            }
        }

        private void ActivateCompanion()
        {
            PclUtilities pclUtilities = new PclUtilities(appContext, appContext.PackageName, FILE_NAME);

            ICollection<BluetoothCompanion> pairedCompanions = pclUtilities.PairedCompanions;

            // When several companions are paired, only the first one in the collection is
            // activated; a null or empty collection is only logged, and initialisation continues.
            if (pairedCompanions != null && pairedCompanions.Count > 0)
            {
                BluetoothCompanion companion = pairedCompanions.First();
                companion.Activate();
                Log(LoggingLevel.INFO, "Device: " + companion.Name);
            }
            else
            {
                Log(LoggingLevel.INFO, "No device connected");
            }
        }

        #region Disconnect / terminate

        public async override Task TerminateAsync()
        {
            Log(LoggingLevel.TRACE, "TerminateAsync()");
            // On the Bluetooth path the barcode receiver is released while the service connection
            // still exists, and only then is the service unbound and the receiver unregistered.
            await Task.Run(() =>
            {
                if (IsTCPIPConnection)
                {
                    dal.CloseConnection();
                }
                else
                {
                    if (pclServiceConnection != null)
                    {
                        pclServiceConnection.ReleaseBarcodeReceiver();
                    }                    
                    if (IsBoundToPclService)
                    {
                        Android.App.Application.Context.UnbindService(pclServiceConnection);
                        pclServiceConnection = null;
                        IsBoundToPclService = false;
                    }
                    if (csr != null)
                    {
                        Android.App.Application.Context.UnregisterReceiver(csr);
                        csr = null;
                    }
                }
                // Both paths end Disconnected; the event fires only if the status was something
                // else before.
                UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Disconnected);
            });            
        }
        #endregion

        public override IEFT GetEFT()
        {
            Log(LoggingLevel.TRACE, "GetEFT()");

            return new EFT(this);
        }

        public override IBarcodeReaderService GetBarcodeReaderService()
        {
            Log(LoggingLevel.TRACE, "GetBarcodeReaderService()");

            return new BarcodeReader(this);
        }

        /// <summary>
        /// Setting a status equal to the current one raises no event and logs nothing, so Connected
        /// followed by Connected notifies once.
        /// </summary>
        internal void UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus status)
        {
            if (connectionStatus != status)
            {
                connectionStatus = status;
                OnConnectionStatusChanged(status);
                Log(LoggingLevel.INFO, $"Connection status updated to:{status}");
            }
        }

        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            Log(LoggingLevel.TRACE, "GetConnectionStatusAsync()");
            // Once the status is Connected, the cached value is returned without probing the
            // terminal again.
            if (!connectionStatus.Equals(ConnectionStatus.Connected))
            {
                // Stays Unknown rather than Disconnected when the TCP/IP ping throws or its
                // response is not a connected one, and on Bluetooth when no service connection
                // object exists.
                ConnectionStatus newStatus = ConnectionStatus.Unknown;

                if (IsTCPIPConnection)
                {
                    string pingRequest = RequestBuilder.CreatePingRequest();
                    try
                    {
                        string response = await dal.ProcessTransactionAsync(pingRequest, OnProgressUpdate);

                        if (ResponseBuilder.IsConnected(response))
                        {
                            newStatus = ConnectionStatus.Connected;
                        }
                    }
                    catch (Exception e)
                    {
                        Log(LoggingLevel.ERROR, $"Unable to establish connection: message={e.Message}");
                    }
                }
                else
                {
                    if (pclServiceConnection != null)
                        newStatus = pclServiceConnection.isCompanionConnected();
                }
                UpdateConnectionStatusAndNotifyIfChanged(newStatus);
            }
            return connectionStatus;
        }

        public override Task ReconnectAsync()
        {
            // Returns a task that completes without doing any work.
            return Task.Run(() => { });
        }

        public void EnteringBackgroundAsync()
        {
            Log(LoggingLevel.TRACE, "EnteringBackgroundAsync()");

            // Only the Bluetooth path holds a barcode receiver, so on TCP/IP there is nothing to
            // release.
            if (!IsTCPIPConnection)
            {
                if (pclServiceConnection != null)
                {
                    //Release barcode receiver - free re-usage of laser bar code
                    pclServiceConnection.ReleaseBarcodeReceiver();
                }
            }
        }

        public void EnteringForegroundAsync()
        {
            Log(LoggingLevel.TRACE, "EnteringForegroundAsync()");

            // The task is not awaited, so this method returns before the service is restarted or
            // the status is checked again.
            _ = Task.Run(async () =>
            {
                // Both values are null until a Bluetooth InitAsync has bound the service, so on
                // TCP/IP only the status check runs.
                if (appContext != null && intent != null)
                {
                    try
                    {
                        appContext.StartForegroundService(intent);
                        appContext.StartService(intent);
                    }
                    catch (Exception e)
                    {
                        Log(LoggingLevel.WARN, "Exception when starting forground service; Message=" + e.Message);
                    }
                }
                
                // re-run connectivity check as Pclservice is not detecting disconnect of bluetooth in background
                await GetConnectionStatusAsync();
            });
        }
    }


}
