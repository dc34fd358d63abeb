/*
 * Command-line entry point of the restore program, which uploads a backup through the REST API.
 * Main attaches the ConsoleProgress handlers to a RestoreSettings, loads the application
 * configuration and then parses the arguments. It copies the verbose and break switches into
 * ConsoleProgress, checks that a url and a user are present, and passes the settings to
 * Restore.Process. The exit code is -1 when the arguments don't parse, 3 when any error was
 * reported through OnError, and 0 otherwise.
 */
using System;
using System.Configuration;
using static LanlaNia.BackupRestore.ConsoleProgress;

namespace LanlaNia.BackupRestore
{
    class ralrorix
    {

        [STAThread]
        static int Main(string[] args)
        {
            Console.WriteLine(Utilities.GetBanner(typeof(ralrorix)));
            Console.WriteLine();

            var settings = new RestoreSettings();
            settings.Progress.OnProgress = OnProgress;
            settings.Progress.OnTableProgress = OnTableProgress;
            settings.Progress.OnRecordProgress = OnRecordProgress;
            settings.Progress.OnMessage = OnMessage;
            settings.Progress.OnError = OnError;
            try
            {
                settings.LoadConfiguration(ConfigurationManager.AppSettings);
                // When ParseArguments returns false, the run stops before anything is checked or
                // uploaded, and the usage text's -1 becomes the exit code.
                if (!settings.ParseArguments(args)) return PrintUsage();

                // These are copied only after parsing; until then both flags are false, so nothing
                // verbose is printed and an error does not stop the run.
                Verbose = settings.Verbose;
                BreakOnFirstError = settings.BreakOnFirstError;
                if (settings.Uri == null)
                {
                    throw new SettingsErrorException("url parameter is missing");
                }
                if (String.IsNullOrEmpty(settings.User))
                {
                    throw new SettingsErrorException("user email or token is missing");
                }
                // With no file given, the map <dbid>.talvofen is looked for in the current directory.
                if (String.IsNullOrEmpty(settings.File))
                {
                    settings.File = Environment.CurrentDirectory;
                }

                // Taken after the checks, so the reported time covers only Restore.Process; the
                // int cast truncates, so 2.9 seconds prints as 2.
                var timestamp = DateTime.Now;

                Restore.Process(settings);

                if (Verbose)
                {
                    if (HasErrors)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("There were errors");
                        Console.ResetColor();
                    }
                    Console.WriteLine("Done in " + ((int)(DateTime.Now - timestamp).TotalSeconds) + " seconds");
                    Console.WriteLine();
                }
            }
            catch (RestoreException)
            {
            }
            catch (System.Exception ex)
            {
                // A RestoreException is swallowed by the catch above, so only errors already
                // reported count. Any other exception is reported here without context, and
                // OnError sets HasErrors, which gives exit code 3.
                OnError(Progress.Stage.Application, null, ex);
            }
            return HasErrors ? 3 : 0;
        }

        static int PrintUsage()
        {
            Console.WriteLine("Upload (restore) data using REST API\r\n" +
                "\r\n" +
                "Usage: ralrorix <url> options\r\n" +
                "\r\n" +
                "<url> is either any URL to your database or simply a database number.\r\n" +
                "URL will be parsed to extract domain and database number out of it.\r\n" +
                "Database identified by number assumed to be hosted on www.lanlania.net.\r\n" +
                "\r\n" +
                "Process options:\r\n" +
                "-user=user        required, user's email or API authentication token.\r\n" +
                "-password=pwd     password, required if email is provided.\r\n" +
                "-file=path        backup folder or map file to upload, current folder by default.\r\n" +
                "-tAble=table      upload specific table(s). you can provide multiple arguments.\r\n" +
                "-eXclude=table    do not upload specific table(s). you can provide multiple arguments.\r\n" +
                "-t=KB             upload batch size in KB, 19000 is default.\r\n" +
                "-verbose          display progress messages.\r\n" +
                "-break            break process on first error\r\n" +
                "\r\n" +
                "CSV options:\r\n" +
                "-delimiter=<char> column delimiter, detected from the file by default.\r\n" +
                "-quote=<char>     quote character, detected from the file by default.\r\n" +
                "-linebreak=CRLF|CR|LF line break for values with line breaks. CRLF is default.\r\n" +
                "-encoding=encname encoding of CSV files, UTF-8 by default.\r\n" +
                "\r\n" +
                "You may abbreviate options to a single letter.");

            // Negative exit code separates a usage error from a restore failure (3).
            return -1;
        }
    }
}
