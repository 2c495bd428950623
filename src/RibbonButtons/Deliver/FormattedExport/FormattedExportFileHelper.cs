/*
 * Provides blocking file utilities for the formatted export output: spotting cloud-synced paths by
 * substring, probing for an exclusive lock, polling until a file is present and ready, deleting or
 * replacing a file only when it is not locked, and launching it through the shell.
 * TryOpenAfterStableWait chains these steps: it picks timings from IsCloudSyncedPath, waits
 * through WaitUntilFileIsStableAndWritable, pauses, then calls Process.Start. The methods share no
 * state. Every wait runs on the calling thread with Thread.Sleep.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Deliver.FormattedExport
{
    internal static class FormattedExportFileHelper
    {
        public static bool IsCloudSyncedPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            var normalized = path.Replace('/', '\\').ToLowerInvariant();
            return normalized.Contains("\\onedrive\\")
                   || normalized.Contains("\\dropbox\\")
                   || normalized.Contains("sharepoint")
                   || normalized.Contains("microsoft teams chat files");
        }

        /// <summary>
        /// A blank or missing path counts as not locked. Any failure to open the file for exclusive
        /// read-write returns true, and that includes permission errors as well as sharing
        /// violations.
        /// </summary>
        public static bool IsFileLocked(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            try
            {
                // The probe stream is disposed as soon as the try block exits, so the handle is
                // released before the method returns.
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None);

                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns once the file exists, is non-empty, opens exclusively and shows the same length
        /// on three successive successful reads. stableCount reaches 2 after two matches. With
        /// stableDelayMs 400 and lengths 5000, 5000, 5000, the counts run 0, 1, 2 and the method
        /// returns after about 800 ms of sleeping. On timeout it throws an IOException whose inner
        /// exception is the last error seen, which may be null.
        /// </summary>
        public static void WaitUntilFileIsStableAndWritable(
            string path,
            int timeoutMs = 15000,
            int stableDelayMs = 400)
        {
            var startedAt = DateTime.UtcNow;
            long? lastLength = null;
            var stableCount = 0;
            Exception lastError = null;

            // The deadline is checked only at the top of the loop, so the last sleep can run past
            // timeoutMs.
            while ((DateTime.UtcNow - startedAt).TotalMilliseconds < timeoutMs)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        Thread.Sleep(150);
                        continue;
                    }

                    long currentLength;

                    using (var stream = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.ReadWrite,
                        FileShare.None))
                    {
                        currentLength = stream.Length;

                        // Пустой файл не считаем готовым.
                        if (currentLength <= 0)
                        {
                            // Storing length 0 means the next non-empty read cannot match it, so
                            // counting starts fresh once content appears.
                            stableCount = 0;
                            lastLength = currentLength;
                            Thread.Sleep(150);
                            continue;
                        }
                    }

                    // Lengths are compared only after an exclusive open succeeds. Any size change
                    // resets the count to zero.
                    if (lastLength.HasValue && lastLength.Value == currentLength)
                        stableCount++;
                    else
                        stableCount = 0;

                    lastLength = currentLength;

                    if (stableCount >= 2)
                    {
                        ArcLogger.Action($"Formatted export file stable and writable: '{path}'.");
                        return;
                    }

                    Thread.Sleep(stableDelayMs);
                }
                catch (Exception ex)
                {
                    // Any failure, such as a sharing violation or the file vanishing mid-open,
                    // resets the count. Stability therefore has to be seen across uninterrupted
                    // successful opens.
                    lastError = ex;
                    stableCount = 0;
                    ArcLogger.Warn($"Formatted export file lock check failed: '{path}' | {ex.Message}");
                    Thread.Sleep(150);
                }
            }

            throw new IOException(
                $"Excel file is still locked or unstable: {path}",
                lastError);
        }

        /// <summary>
        /// Unlike WaitUntilFileIsStableAndWritable, this returns true the first time the file
        /// exists, is non-empty and opens exclusively, with no length-stability check. Failure is
        /// reported through error rather than thrown. Because the loop uses &lt;=, a zero timeout
        /// still makes one pass.
        /// </summary>
        public static bool WaitForFileReady(
            string path,
            TimeSpan timeout,
            out string error)
        {
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
            {
                error = "File path is empty.";
                return false;
            }

            var end = DateTime.UtcNow.Add(timeout);
            Exception lastException = null;

            while (DateTime.UtcNow <= end)
            {
                if (!File.Exists(path))
                {
                    Thread.Sleep(200);
                    continue;
                }

                try
                {
                    var info = new FileInfo(path);
                    if (info.Length <= 0)
                    {
                        Thread.Sleep(200);
                        continue;
                    }

                    using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    Thread.Sleep(200);
                }
            }

            // A final existence check decides between the "not created" and "locked" wording. The
            // last exception message is appended when one was caught.
            if (!File.Exists(path))
            {
                error = $"File '{path}' was not created.";
            }
            else
            {
                error = $"File '{path}' is still locked or unavailable.";
            }

            if (lastException != null)
                error += $" Last error: {lastException.Message}";

            return false;
        }

        /// <summary>
        /// A blank or missing path counts as success because there is nothing to delete. The lock
        /// probe gives a specific message, and a lock taken after the probe still surfaces through
        /// the catch as the exception message.
        /// </summary>
        public static bool TryDeleteFile(string path, out string error)
        {
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return true;

            if (IsFileLocked(path))
            {
                error = $"File '{path}' is locked.";
                return false;
            }

            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fails early, with a message, if the source is missing, the target is blank, or the
        /// existing target is locked.
        /// </summary>
        public static bool TryReplaceFile(string sourcePath, string targetPath, out string error)
        {
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                error = $"Source file '{sourcePath}' does not exist.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(targetPath))
            {
                error = "Target file path is empty.";
                return false;
            }

            if (File.Exists(targetPath) && IsFileLocked(targetPath))
            {
                error = $"Target file '{targetPath}' is locked.";
                return false;
            }

            try
            {
                // The existing target is deleted first because File.Move without an overwrite flag
                // throws when the destination exists.
                if (File.Exists(targetPath))
                    File.Delete(targetPath);

                File.Move(sourcePath, targetPath);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// UseShellExecute hands the path to the shell, so the file opens in whatever application
        /// is registered for its extension. The method does not wait for the file or for the
        /// launched process.
        /// </summary>
        public static bool TryOpenInExcel(string path, out string error)
        {
            error = string.Empty;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// Used for auto-open. A blank path fails at once. Otherwise it waits for a stable,
        /// writable file, sleeps a little longer, and then launches the file through the shell.
        /// contextLabel only prefixes the log lines.
        /// </summary>
        public static bool TryOpenAfterStableWait(
            string path,
            string contextLabel,
            out string error)
        {
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
            {
                error = "File path is empty.";
                return false;
            }

            var cloudSynced = IsCloudSyncedPath(path);

            // Для облачных папок даём Excel больше времени на чтение и ставим паузу перед Process.Start().
            var timeout = cloudSynced ? 25000 : 15000;
            var stableDelay = cloudSynced ? 500 : 400;
            // On a cloud path, at least about 2000 ms pass before launch: two 500 ms stability
            // sleeps plus the 1000 ms pause. A local path needs at least about 1300 ms.
            var postStableDelay = cloudSynced ? 1000 : 500;

            ArcLogger.Action(
                $"{contextLabel} auto-open requested: path='{path}', cloudSynced={cloudSynced}, timeoutMs={timeout}, stableDelayMs={stableDelay}, postStableDelayMs={postStableDelay}.");

            try
            {
                WaitUntilFileIsStableAndWritable(path, timeout, stableDelay);
                ArcLogger.Action($"{contextLabel} stable file check passed: '{path}'.");

                Thread.Sleep(postStableDelay);

                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });

                return true;
            }
            catch (Exception ex)
            {
                // The catch covers both the IOException thrown by the wait and any Process.Start
                // failure, and only the message is returned.
                error = ex.Message;
                ArcLogger.Warn($"{contextLabel} auto-open failed or opened read-only: '{path}' | {ex.Message}");
                return false;
            }
        }
    }
}
