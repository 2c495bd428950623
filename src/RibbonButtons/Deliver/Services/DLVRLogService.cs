/*
 * Every public method funnels into Write with a short level tag (INFO, WARN, ERROR, START, OK,
 * FAIL). The operation helpers use Join to add " | " segments, and OperationFailure also adds a
 * schedule context segment. Write formats the line, then picks the day's file and appends to it
 * under one lock.
 */
using System;
using System.Globalization;
using System.IO;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Deliver.Services;

/// <summary>
/// Deliver's log: timestamped lines appended to a daily "dlvr" file in DeliverPaths.LogsDirectory,
/// where the feedback window collects it. Thread-safe; never throws.
/// </summary>
public static class DLVRLogService
{
    /// <summary>
    /// Serializes directory creation and appends from threads in this process, so lines from
    /// concurrent callers do not interleave.
    /// </summary>
    private static readonly object SyncRoot = new object();

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message) => Write("WARN", message, null);

    public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

    public static void OperationStart(string operationName, string details = null)
    {
        Write("START", Join(operationName, details), null);
    }

    public static void OperationSuccess(string operationName, string details = null)
    {
        Write("OK", Join(operationName, details), null);
    }

    public static void OperationFailure(
        string operationName,
        Exception ex,
        string scheduleName = null,
        string scheduleUniqueId = null,
        string scheduleId = null,
        string details = null)
    {
        // Null arguments print as empty quotes, so this segment always appears, even when no
        // schedule is known.
        var context = $"schedule='{scheduleName}' uniqueId='{scheduleUniqueId}' id='{scheduleId}'";
        Write("FAIL", Join(Join(operationName, context), details), ex);
    }

    private static string Join(string first, string second)
    {
        // Join("Export", null) gives "Export"; Join("Export", "A4") gives "Export | A4".
        return string.IsNullOrWhiteSpace(second) ? first : first + " | " + second;
    }

    private static void Write(string level, string message, Exception ex)
    {
        try
        {
            // Formatting runs outside the lock, and its failures are swallowed by the same catch.
            var line = ArcLogger.FormatLine(level, message, ex);
            lock (SyncRoot)
            {
                Directory.CreateDirectory(DeliverPaths.LogsDirectory);
                // The name uses the local date at the moment of writing, so lines written after
                // midnight go to the next day's file.
                var path = Path.Combine(DeliverPaths.LogsDirectory, "dlvr_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never break the caller.
        }
    }
}
