/*
 * Maps update failures to UpdateErrorKind values, which the coordinator uses in its Failed states.
 * An UpdateException carries its own kind, which is returned as it is. Other exceptions are
 * matched by type, HTTP error, status code, HResult or type name. Inner exceptions are searched
 * from the outermost inward.
 */
using System.Net;
using System.Net.Http;
using System.Security.Authentication;

namespace RazvojnaMapa.Application.Updates;

public sealed class UpdateException : Exception
{
    public UpdateException()
    {
    }

    public UpdateException(string message) : base(message)
    {
    }

    public UpdateException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Only this constructor sets Kind; the other constructors leave it at the enum's default.
    /// </summary>
    public UpdateException(
        UpdateErrorKind kind,
        string message,
        Exception? innerException = null) : base(message, innerException)
    {
        Kind = kind;
    }

    public UpdateErrorKind Kind { get; }
}

public static class UpdateErrorClassifier
{
    /// <summary>
    /// HResult values that an IOException is matched against to report a full disk.
    /// </summary>
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);
    private const int ErrorDiskFull = unchecked((int)0x80070070);

    public static UpdateErrorKind Classify(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // The first kind that is not Unknown wins, starting from the outermost exception. For
        // example, a plain Exception wrapping an HttpRequestException with status 404 yields
        // InvalidFeed.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            var kind = ClassifySingle(current);
            if (kind != UpdateErrorKind.Unknown)
            {
                return kind;
            }
        }

        return UpdateErrorKind.Unknown;
    }

    private static UpdateErrorKind ClassifySingle(Exception exception)
    {
        // Arm order matters: the secure-connection and 404 arms must come before the general
        // HttpRequestException arm, which would otherwise classify them as Network.
        return exception switch
        {
            UpdateException updateException => updateException.Kind,
            AuthenticationException => UpdateErrorKind.SecureConnection,
            HttpRequestException
            {
                HttpRequestError: HttpRequestError.SecureConnectionError
            } => UpdateErrorKind.SecureConnection,
            HttpRequestException
            {
                StatusCode: HttpStatusCode.NotFound
            } => UpdateErrorKind.InvalidFeed,
            HttpRequestException => UpdateErrorKind.Network,
            System.Net.Sockets.SocketException => UpdateErrorKind.Network,
            TimeoutException => UpdateErrorKind.Network,
            UnauthorizedAccessException => UpdateErrorKind.AccessDenied,
            IOException
            {
                HResult: ErrorDiskFull or ErrorHandleDiskFull
            } => UpdateErrorKind.InsufficientDiskSpace,
            InvalidDataException => UpdateErrorKind.InvalidPackage,
            _ when exception.GetType().FullName?.Contains("Json", StringComparison.Ordinal) == true =>
                UpdateErrorKind.InvalidFeed,
            FormatException => UpdateErrorKind.InvalidFeed,
            _ => UpdateErrorKind.Unknown
        };
    }
}
