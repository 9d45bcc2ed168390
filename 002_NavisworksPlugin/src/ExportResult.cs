namespace NavisworksPlugin
{
    /// <summary>How an export ended, and the message shown to the user.</summary>
    public class ExportResult
    {
        public ExportStatus Status { get; private set; }
        public string Message { get; private set; }

        public static ExportResult Result(ExportStatus status, string message)
        {
            return new ExportResult { Status = status, Message = message };
        }
    }

    /// <summary>Thrown when the user cancels a running export.</summary>
    public class ExportCanceled : System.Exception
    {
        public ExportCanceled() : base("Export canceled") { }
    }
}
