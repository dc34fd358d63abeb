/*
 * Reads and writes a text mapping between CSV files and database tables. Each table is a header
 * line "file -> table" followed by column lines "file -> column", optionally ending in ";Type",
 * and a blank line ends the column list. Lines starting with ';' are skipped as comments, while a
 * line starting with ';;' is read with one ';' removed. Mapping.Read calls Table.Read until input
 * ends, Table.Read calls Column.Read until a blank line, and all of them use ReadLine, which
 * advances a shared line counter used in error messages. Write emits the same layout, with a blank
 * line after each table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using LanlaNia.REST;


namespace LanlaNia.BackupRestore
{
    /// <summary>
    /// Encapsulates methods for storing and retrieving mapping definitions between
    /// CSV files and database tables and columns. 
    /// </summary>
    /// <remarks>
    /// The mapping format is similar to the Windows INI file format.
    /// </remarks>
    public static class Mapping
    {
        /// <summary>
        /// Marks comment lines and also separates a column's type suffix from its database name.
        /// </summary>
        const char CommentChar = ';';

        /// <summary>
        /// Represents a database table mapping to a CSV file.
        /// </summary>
        public class Table
        {
            public Table(string table) : this(null, table) { }
            public Table(string table, params Column[] columns) : this(null, table, columns) { }
            public Table(string file, string table) : this(file, table, null) { }
            public Table(string file, string table, params Column[] columns) {
                Database = table;
                // Without an explicit file name, one is derived from the table name through
                // Utilities.ReplaceInvalidFileNameChars with ".csv" appended.
                File = file ?? Utilities.ReplaceInvalidFileNameChars(table) + ".csv";
                Columns = columns;
            }

            public string File { get; private set; }
            public string Database { get; private set; }
            public Column[] Columns { get; set; }

            #region Table reading/writing internals
            internal static Table Read(TextReader reader, ref int line)
            {
                // Blank lines and comments before a header are skipped, so tables may be separated
                // by several blank lines.
                var s = ReadLine(reader, true, ref line);
                if (s != null) {
                    var n = s.IndexOf("->");
                    // n > 0 requires a non-empty file name before the arrow; a header line without
                    // one throws.
                    if (n > 0) {
                        var t = new Table(s.Substring(0, n).Trim(), s.Substring(n + 2).Trim());
                        var list = new List<Column>();
                        Column c;
                        while ((c = Column.Read(reader, ref line)) != null)
                            list.Add(c);
                        // A header followed at once by a blank line or the end of input has no
                        // columns and is rejected.
                        if (list.Count == 0)
                            throw new System.IO.InvalidDataException(string.Format(
                                "No columns defined for the table at line {0}", line));
                        t.Columns = list.ToArray();
                        return t;
                    }
                    else {
                        throw new System.IO.InvalidDataException(
                            "Invalid table definition at line " + line);
                    }
                }
                return null;
            }

            internal void Write(TextWriter writer)
            {
                // A table whose Columns is null is skipped entirely, header included.
                if (Columns != null) {
                    writer.Write(File);
                    writer.Write(" -> ");
                    writer.Write(Database);
                    writer.WriteLine();
                    foreach (var column in Columns) {
                        column.Write(writer);
                    }
                }
            }
            #endregion
        }


        /// <summary>
        /// Represents a database table column mapping to a CSV file header.
        /// </summary>
        public class Column
        {
            public Column(string database, LanlaNia.REST.ColumnType type = LanlaNia.REST.ColumnType.Unknown) 
                : this(database, database, type) { }
            
            public Column(string file, string database, LanlaNia.REST.ColumnType type = LanlaNia.REST.ColumnType.Unknown) {
                File = file;
                Database = database;
                Type = type;
            }

            public string File { get; private set; }
            public string Database { get; private set; }
            public ColumnType Type { get; internal set; }

            #region Column reading/writing internals
            internal static Column Read(TextReader reader, ref int line)
            {
                // Blank lines are not skipped here, so an empty result ends the current table's
                // columns.
                var s = ReadLine(reader, false, ref line);
                if (!string.IsNullOrEmpty(s)) {
                    var n = s.IndexOf("->");
                    if (n > 0)
                    {
                        var type = LanlaNia.REST.ColumnType.Unknown;
                        var f = s.Substring(0, n).Trim();
                        var p = s.LastIndexOf(CommentChar);
                        string database;
                        // The last ';' must come at least three characters after the start of
                        // "->", and its suffix must parse as a ColumnType name or number. For "a
                        // -> b ;X", the database is "b" when X parses and "b ;X" otherwise.
                        if (p >= n + 3 && Enum.TryParse(s.Substring(p + 1)
                            .Trim(), out type))
                        {
                            database = s.Substring(n + 2, p - n - 2).Trim();
                        }
                        else {
                            database = s.Substring(n + 2).Trim();
                        }
                        return new Column(f, database, type);
                    }
                    // This uses SettingsErrorException, unlike the InvalidDataException thrown for
                    // bad table headers.
                    throw new SettingsErrorException("Invalid column definition at line " + line);
                }
                return null;
            }

            internal void Write(TextWriter writer)
            {
                writer.Write('\t');
                writer.Write(File);
                writer.Write(" -> ");
                writer.Write(Database);
                if (Type != LanlaNia.REST.ColumnType.Unknown) {
                    writer.Write(" ;");
                    writer.Write(Type);
                }
                writer.WriteLine();
            }
            #endregion
        }


        #region Read/Write Members

        /// <summary>
        /// Read mappings from from file. 
        /// </summary>
        /// <param name="mapFile">The path of the file to read mapping from.</param>
        /// <returns>The list of tables with given mappings.</returns>
        public static IEnumerable<Table> Read(string mapFile) {
            // A missing file returns null. The table list is fully built before the reader is
            // disposed.
            if (System.IO.File.Exists(mapFile)) {
                using (var reader = System.IO.File.OpenText(mapFile)) {
                    return Read(reader);
                }
            }
            return null;
        }


        public static IEnumerable<Table> Read(Stream stream)
        {
            // The StreamReader detects the encoding from a byte order mark.
            return Read(new StreamReader(stream, true));
        }


        /// <summary>
        /// Read the data mappings information from the TextReader.
        /// </summary>
        /// <param name="reader">The File TextReader with the mappings definitions.</param>
        /// <returns>The list of tables mappings.</returns>
        public static IEnumerable<Table> Read(TextReader reader)
        {
            int line = 0;
            var list = new List<Table>();
            Table t;
            while ((t = Table.Read(reader, ref line)) != null) {
                list.Add(t);
            }
            // Returns null instead of an empty list when no tables were found.
            return list.Count > 0 ? list : null;
        }


        /// <summary>
        /// Write a comment line to a mapping file.
        /// </summary>
        public static void WriteComment(TextWriter writer, string comment) {
            writer.WriteLine(CommentChar + " " + comment);
        }
        

        public static void Write(TextWriter writer, IEnumerable<Table> tables)
        {
            foreach (var table in tables) {
                table.Write(writer);
                writer.WriteLine();
            }
        }
        #endregion

        private static string ReadLine(TextReader reader, bool skipEmpty, ref int line)
        {
            string s;
            for (; (s = reader.ReadLine()) != null; ){
                line++;
                // Trailing whitespace is trimmed, so a line holding only spaces counts as blank.
                // The counter rises for every physical line, comments included.
                s = s.TrimEnd();
                if (s.Length == 0) {
                    if (skipEmpty) continue;
                    break;
                }
                if (s[0] != CommentChar) {
                    break;
                }
                if (s.Length > 1 && s[1] == CommentChar) {
                    // Drops one ';' so a name may begin with the comment character.
                    s = s.Substring(1);
                    break;
                }
            }
            return s;
        }
    }
}
