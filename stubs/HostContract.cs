// Stand-in for the host app's contract: the app that loads the plug-in supplies these types.
using System;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain.EFT;

namespace MelveDex.Core
{
    /// <summary>
    /// Base of the errors that the host app handles.
    /// </summary>
    public class EngineException : Exception
    {
        public EngineException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}

namespace MelveDex.Domain
{
    public enum LoggingLevel
    {
        TRACE,
        INFO,
        WARN,
        ERROR
    }
}

namespace MelveDex.Domain.EFT
{
    /// <summary>
    /// The payment side of a terminal.
    /// </summary>
    public interface IEFT
    {
    }
}

namespace MelveDex.Domain.ExternalAccessoryManagement
{
    public enum ConnectionStatus
    {
        Unknown,
        Connected,
        Disconnected
    }

    public delegate void BarcodeEventHandler(string barcode);

    public interface IEAManagement
    {
        event EventHandler<ConnectionStatus> ConnectionStatusChanged;

        event EventHandler<string> ProgressUpdated;

        Task InitAsync();

        Task TerminateAsync();

        Task ReconnectAsync();

        Task<ConnectionStatus> GetConnectionStatusAsync();

        IEFT GetEFT();

        IBarcodeReaderService GetBarcodeReaderService();
    }

    public interface IMobile
    {
        void EnteringBackgroundAsync();

        void EnteringForegroundAsync();
    }

    public interface IBarcodeReaderService
    {
        bool Open(BarcodeEventHandler onBarcodeScanned);

        void SetMode(int mode);

        void Close();
    }

    /// <summary>
    /// An error of the terminal management.
    /// </summary>
    public class EAException : EngineException
    {
        public enum EAErrorCode
        {
            EASWITCH_CONNECTION_FAILED
        }

        public EAException(EAErrorCode code, string message, Exception innerException = null)
            : base(message, innerException)
        {
            Code = code;
        }

        public EAErrorCode Code { get; }
    }

    /// <summary>
    /// An error of the barcode reader.
    /// </summary>
    public class BarcodeException : EngineException
    {
        public enum BRErrorCode
        {
            BC_PCLSERVICE_UNAVAILABLE,
            BC_RELEASE_BARCODE_RECEIVER_FAILED
        }

        public BarcodeException(BRErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }

        public BRErrorCode Code { get; }
    }
}
