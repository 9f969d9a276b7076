using System;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.VelneMex.iSMP;

namespace MelveDex.Plugin.Velnemex.Switch
{
    /// <summary>
    /// Base of a terminal management: holds the DAL, the settings and the connection status, writes
    /// the log, and raises the status and progress events that the host listens to.
    /// </summary>
    public abstract class EAManagementSwitch
    {
        protected IDAL dal;

        protected ISettingsService settingsService;

        protected ConnectionStatus connectionStatus = ConnectionStatus.Unknown;

        public event EventHandler<ConnectionStatus> ConnectionStatusChanged;

        public event EventHandler<string> ProgressUpdated;

        protected EAManagementSwitch(IDAL dal, ISettingsService settingsService)
        {
            this.dal = dal;
            this.settingsService = settingsService;
        }

        public abstract Task InitAsync();

        public abstract Task TerminateAsync();

        public abstract Task ReconnectAsync();

        public abstract IEFT GetEFT();

        public abstract IBarcodeReaderService GetBarcodeReaderService();

        public void Log(LoggingLevel level, string message)
        {
            Console.WriteLine($"{level}: {message}");
        }

        protected void OnConnectionStatusChanged(ConnectionStatus status)
        {
            ConnectionStatusChanged?.Invoke(this, status);
        }

        protected void OnProgressUpdate(string message)
        {
            ProgressUpdated?.Invoke(this, message);
        }
    }
}
