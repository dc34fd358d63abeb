using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace LanlaNia.BackupRestore
{
    public static class Utilities
    {
        public static string GetBanner(Type type)
        {
            var assembly = type.GetTypeInfo().Assembly;
            return assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title + " v" +
                   assembly.GetName().Version.ToString(3) + " | " +
                   assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
        }

        private readonly static char[] _invalidFileNameChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Best effort: null entries and missing files are skipped, and a failed delete does not
        /// stop the rest. The collection itself must not be null.
        /// </summary>
        public static void DeleteFiles([NotNull] IEnumerable<string> files)
        {
            foreach (var path in files)
            {
                try
                {
                    if (path != null && File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        public static void DeleteFiles(params string[] files)
        {
            DeleteFiles((IEnumerable<string>) files);
        }

        /// <summary>
        /// tempPath must exist. The old file is moved aside to an empty GUID-named .csv in the same
        /// folder, and that copy is then deleted. On IOException the old content is moved back if
        /// the data file was moved away, and the error is rethrown.
        /// </summary>
        public static void ReplaceDataFile(string tempPath, string dataPath)
        {
            if (File.Exists(dataPath))
            {
                var dir = Path.GetDirectoryName(dataPath);
                var trashPath = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".csv");
                try
                {
                    using (File.OpenWrite(trashPath))
                    {
                        // Reserve backup before actual replacement
                    }
                    File.Replace(tempPath, dataPath, trashPath);
                    DeleteFiles(trashPath, tempPath);
                }
                catch (IOException)
                {
                    // Restore original state: a data file that was moved away comes back from the
                    // trash file; one still in place was not touched, so only the trash file goes.
                    if (File.Exists(dataPath))
                        DeleteFiles(trashPath);
                    else
                        File.Move(trashPath, dataPath);
                    throw;
                }
            }
            else
            {
                File.Move(tempPath, dataPath);
            }
        }

        /// <summary>
        /// Length is kept because each invalid character becomes '_', so a/b gives a_b.
        /// </summary>
        public static string ReplaceInvalidFileNameChars(string value)
        {
            var chars = value.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(_invalidFileNameChars, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }

        public static string GetMimeType(string fileName)
        {
            return MimeTypes.MimeTypeMap.GetMimeType(Path.GetExtension(fileName));
        }
    }
}
