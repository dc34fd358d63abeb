/*
 * Progress bundles optional callbacks and a cancellation token for long-running work. The
 * ProgressUtils extension methods call a callback only when both the Progress instance and that
 * callback are non-null, so callers can pass a null Progress. Error returns true, which means
 * stop, when there is no handler.
 */
using System;
using System.Linq;
using System.Threading;

namespace LanlaNia.BackupRestore
{
    public delegate void MessageDelegate(string message);
    public delegate void ProgressDelegate(string message);
    public delegate void TableProgressDelegate(int current, int total, string name);
    public delegate void RecordProgressDelegate(int blockStart, int blockLength, int totalRecords);
    /// <summary>
    /// Returns true to stop processing at this error.
    /// </summary>
    public delegate bool ErrorDelegate(Progress.Stage stage, string context, Exception e);

    /// <summary>
    /// Defines a common set of properies to support the progress notification 
    /// and error processing.
    /// </summary>
    public class Progress
    {

        public enum Stage { 
            Application = 0, 
            Table, 
            Record, 
            Attachment 
        };

        public MessageDelegate OnMessage;
        public ErrorDelegate OnError;
        public ProgressDelegate OnProgress;
        public TableProgressDelegate OnTableProgress;
        public RecordProgressDelegate OnRecordProgress;
        public CancellationToken CancellationToken;
    }


    /// <summary>
    /// Contains extensions methods for the Progress class.
    /// </summary>
    public static class  ProgressUtils
    {
        /// <summary>
        /// Returns the cancellation token from the Progress instance.
        /// </summary>
        public static CancellationToken GetCancellationToken(this Progress progress)
        {
            // A null Progress gives the default token, which is never cancelled.
            return progress == null ? default(CancellationToken) 
                : progress.CancellationToken;
        }

        public static void Progress(this Progress progress, string format, params object[] args) {
            if (progress != null && progress.OnProgress != null) {
                // The format string is expanded only when a handler is attached.
                progress.OnProgress(String.Format(format, args));
            }
        }

        public static void TableProgress(this Progress progress, int current, int total, string name) {
            if (progress != null && progress.OnTableProgress != null) {
                progress.OnTableProgress(current, total, name);
            }
        }

        public static void RecordProgress(this Progress progress, int blockStart, int blockLength, int total) {
            if (progress != null && progress.OnRecordProgress != null) {
                progress.OnRecordProgress(blockStart, blockLength, total);
            }
        }

        public static void Warning(this Progress progress, string format, params object[] args) {
            if (progress != null && progress.OnMessage != null) {
                progress.OnMessage(String.Format(format, args));
            }
        }

        public static bool Error(this Progress progress, Progress.Stage stage, string context, Exception e)
        {
            // A missing Progress or error handler returns true, so processing stops at the first
            // error; a handler can return false to continue.
            return progress == null || progress.OnError == null 
                || progress.OnError(stage, context, e);
        }
    }
}
