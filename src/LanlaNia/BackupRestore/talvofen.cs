/*
 * Runs a command-line data backup. Main hooks the statically imported ConsoleProgress handlers
 * into a BackupSettings object, then loads app configuration and then command-line arguments into
 * it. It checks that a URL and a user are present and settles the target folder. It then verifies
 * that folder and calls Backup.Process. The process exit code is -1 when arguments fail to parse,
 * 3 when HasErrors is set, and 0 otherwise.
 */
using System;
using System.Configuration;
using static LanlaNia.BackupRestore.ConsoleProgress;

namespace LanlaNia.BackupRestore
{
    class talvofen
    {

        [STAThread]
        static int Main(string[] args)
        {
            Console.WriteLine(Utilities.GetBanner(typeof(talvofen)));
            Console.WriteLine();

            var settings = new BackupSettings();
            // The callbacks are hooked before configuration is loaded, so messages and errors from
            // every later step reach the console handlers.
            settings.Progress.OnProgress = OnProgress;
            settings.Progress.OnTableProgress = OnTableProgress;
            settings.Progress.OnRecordProgress = OnRecordProgress;
            settings.Progress.OnMessage = OnMessage;
            settings.Progress.OnError = OnError;
            try
            {
                // App settings are loaded first and the arguments are parsed afterwards over the
                // same settings object.
                settings.LoadConfiguration(ConfigurationManager.AppSettings);
                if( !settings.ParseArguments(args) ) return PrintUsage();

                // These ConsoleProgress statics are copied from the parsed settings before
                // validation, so the exceptions thrown below are reported under those settings.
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
                if( String.IsNullOrEmpty(settings.Folder) )
                {
                    settings.Folder = Environment.CurrentDirectory;
                }
                else if (settings.Folder.Contains("{0:"))
                {
                    // The folder is a format string taking the current time, so
                    // backup_{0:yyyyMMdd} gets an eight-digit date. Stray braces make
                    // String.Format throw, and the general catch below reports that.
                    settings.Folder = String.Format(settings.Folder, DateTime.Now);
                }

                Backup.VerifyBackupFolder(settings);
                // The clock starts after folder verification, so the reported duration covers only
                // Backup.Process.
                var timestamp = DateTime.Now;

                Backup.Process(settings, true);

                if (Verbose)
                {
                    if (HasErrors)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("There were errors");
                        Console.ResetColor();
                    }
                    // The int cast truncates, so a 12.9-second run prints 12.
                    Console.WriteLine("Done in " + ((int)(DateTime.Now - timestamp).TotalSeconds) + " seconds");
                    Console.WriteLine();
                }
            }
            catch (BackupException) 
            {
            }
            catch (System.Exception ex)
            {
                // Any other exception is reported through OnError at the Application stage with no
                // table.
                OnError(Progress.Stage.Application, null, ex);
            }
            // HasErrors alone picks the code, including after a BackupException is caught above
            // without a further report here.
            return HasErrors ? 3 : 0;
        }

        /// <summary>
        /// Prints help and returns -1, which Main returns as the exit code when ParseArguments
        /// fails.
        /// </summary>
        static int PrintUsage()
        {
            Console.WriteLine("Perform data backup using REST API\r\n" +
                "\r\n" +
                "Usage: talvofen <url> options\r\n" +
                "\r\n" +
                "<url> is either any URL to your database or simply a database number.\r\n" +
                "URL will be parsed to extract domain and database number out of it.\r\n" +
                "Database identified by number assumed to be hosted on www.lanlania.net.\r\n" +
                "\r\n" +
                "Process options:\r\n" +
                "-user=user        required, user's email or API authentication token.\r\n" +
                "-password=pwd     password, required if email is provided.\r\n" +
                "-folder=folder    path to the folder to backup data to.\r\n" +
                "-tAble=table\t  backup specific table(s). you can provide multiple arguments.\r\n" +
                "-eXclude=table    do not backup specific table(s). you can provide multiple arguments.\r\n" +
                "-verbose          display progress messages.\r\n" +
                "-break\t\t      break process on first error\r\n" +
                "\r\n" +
                "CSV options:\r\n" +
                "-delimiter=<char> character to use as a column delimiter, TAB is default.\r\n" +
                "-quote=<char>     character to use to quote value, \" is default.\r\n" +
                "-linebreak=CRLF|CR|LF specifies line break for CSV files. CRLF is default.\r\n" +
                "-encoding=encname specifies preferred encoding, UTF-8 by default.\r\n" +
                "\r\n" +
                "You may abbreviate options to a single letter.\r\n" +
                "\r\n" +
                "Folder path can include {0:format} placeholder to substitute with current date.\r\n" +
                "format is the combination of format specifiers listed below optionally mixed\r\n" +
                "with other characters\r\n" +
                "\r\n" +
                "dd or d: The day of the month.\r\n" +
                "MM or M: The numeric month.\r\n" +
                "yyyy:\t The year in four digits. \r\n" +
                "\r\n" +
                "Two-letter format specifiers add leading zero to a single digit day/month");

            return -1;
        }
    }
}
