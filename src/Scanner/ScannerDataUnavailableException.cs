namespace TorlaVel.Scanner;

// Thrown when the scanner reference data cannot be resolved.
internal sealed class ScannerDataUnavailableException : Exception
{
    /// <summary>
    /// The optional inner exception keeps the underlying cause.
    /// </summary>
    public ScannerDataUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
