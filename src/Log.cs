/*
 * Builds log lines tagged with a local timestamp and the caller's file name, member and line, and
 * writes them through one shared debug-output logger at five severity levels; each public method
 * gets caller details from compiler-filled parameters and passes them to FormatMessage.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace QrXpress;

public static class Log
{
    private static string FormatMessage(string message, string filePath, int lineNumber, string memberName)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        string className = filePath != null
            ? Path.GetFileNameWithoutExtension(filePath)
            : "Unknown";

        return $"[{timestamp}] [{className}.{memberName}():{lineNumber}] {message}";
    }

    /// <summary>
    /// Built once with only the debug provider, so output goes to attached debugger output.
    /// </summary>
    private static readonly ILogger _logger = LoggerFactory.Create(builder => builder.AddDebug()).CreateLogger("AppLogger");

    /// <summary>
    /// The compiler fills the optional parameters at each call site; passing them by hand changes
    /// the reported location.
    /// </summary>
    public static void Info(string message, [CallerFilePath] string? file = null, [CallerLineNumber] int line = 0, [CallerMemberName] string? member = null)
    {
        _logger.LogInformation(FormatMessage(message, file!, line, member!));
    }

    public static void Debug(string message, [CallerFilePath] string? file = null, [CallerLineNumber] int line = 0, [CallerMemberName] string? member = null)
    {

        _logger.LogDebug(FormatMessage(message, file!, line, member!));
    }

    public static void Warn(string message, [CallerFilePath] string? file = null, [CallerLineNumber] int line = 0, [CallerMemberName] string? member = null)
    {
        _logger.LogWarning(FormatMessage(message, file!, line, member!));
    }

    public static void Error(string message, [CallerFilePath] string? file = null, [CallerLineNumber] int line = 0, [CallerMemberName] string? member = null)
    {
        _logger.LogError(FormatMessage(message, file!, line, member!));
    }

    public static void Critical(string message, [CallerFilePath] string? file = null, [CallerLineNumber] int line = 0, [CallerMemberName] string? member = null)
    {
        _logger.LogCritical(FormatMessage(message, file!, line, member!));
    }
}
