/*
 * Prints the progress, warning and error notifications of a backup or restore run to the console.
 * The three static flags are shared state that Main fills from the parsed settings. Verbose gates
 * the three progress handlers, while OnMessage and OnError print regardless. OnError records in
 * HasErrors that an error happened and hands BreakOnFirstError back to the caller as its stop
 * decision.
 */
using System;

namespace LanlaNia.BackupRestore
{
    /// <summary>
    /// The console handlers of both programs' progress notifications, with the switches they obey
    /// and the error flag that sets the exit code.
    /// </summary>
    static class ConsoleProgress
    {
        internal static bool Verbose;
        internal static bool HasErrors;
        internal static bool BreakOnFirstError;

        internal static void OnProgress(string message)
        {
            if( Verbose )
            {
                Console.WriteLine(message);
            }
        }

        internal static void OnTableProgress(int current, int total, string name)
        {
            if (Verbose)
            {
                // current is zero-based, so the first of 12 tables prints "Table 1 of 12".
                Console.WriteLine("Table {0} of {1}: {2}", current + 1, total, name);
            }
        }

        internal static void OnRecordProgress(int blockStart, int blockLength, int totalRecords)
        {
            if (Verbose)
            {
                // Prints the block as an inclusive one-based range: blockStart 0 with blockLength
                // 500 prints "...from 1 to 500".
                Console.WriteLine("...from {0} to {1}", blockStart+1, blockStart+blockLength);
            }
        }

        internal static void OnMessage(string message)
        {
            // always output to console
            Console.ForegroundColor = ConsoleColor.Yellow;
            // When exactly one of the two streams is redirected, the message also goes to standard
            // error, so it shows both on the console and in the redirected output; otherwise it is
            // printed once.
            if (Console.IsOutputRedirected != Console.IsErrorRedirected)
            {
                Console.Error.WriteLine(message);
            }
            Console.WriteLine(message);
            Console.ResetColor();
        }

        internal static bool OnError(Progress.Stage stage, string context, System.Exception e)
        {
            if (e is System.Net.Http.HttpRequestException && e.InnerException != null)
            {
                e = e.InnerException;
            }

            var message = "[" + DateTime.Now.ToString("G") + "] ERROR: ";
            if (context != null)
            {
                message = message + "\"" + context + "\": ";
            }
            message += e.Message;
            // always output to console
            Console.ForegroundColor = ConsoleColor.Red;
            if (Console.IsOutputRedirected != Console.IsErrorRedirected)
            {
                Console.Error.WriteLine(message);
            }
            Console.WriteLine(message);
            Console.ResetColor();
            HasErrors = true;
            // A true result tells the caller to stop the run; false lets it go on to the next
            // item.
            return BreakOnFirstError; // break if break on first error switch was set
        }
    }
}
