/*
 * Writes records as delimited text to a TextWriter. Each Write call emits one field, preceded by
 * the delimiter unless it is the first field of the record, and EndRecord writes the configured
 * line break and starts a new record. A field containing the delimiter, the quote character or any
 * of the four line break characters is wrapped in quotes, with embedded quotes doubled and line
 * breaks converted to the configured form. Typed overloads turn values into text with the format
 * provider fixed at construction, which also supplies the delimiter when the settings leave it as
 * '\0'.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;

namespace LanlaNia.BackupRestore
{
    /// <summary>
    /// Write Comma Separated Value (CSV) file via .NET TextWriter.
    /// </summary>
    public class CsvWriter: IDisposable
    {
        /// <summary>
        /// Set to null by Dispose; Write checks it to detect use after closing.
        /// </summary>
        private TextWriter writer;
        /// <summary>
        /// True until the first field of the current record is written, so only later fields get a
        /// leading delimiter.
        /// </summary>
        private bool firstColumn;
        private readonly IFormatProvider formatProvider;
        private readonly char delimiter, quoteChar;
        private readonly LineBreakForm lineBreakForm;
        private readonly bool removeControlChars;
        private readonly string doubleQuote, newLine;
        /// <summary>
        /// Holds the delimiter at index 0, the quote character at index 1 and then CR, LF, LS and
        /// PS; finding any of them in a field forces quoting.
        /// </summary>
        private readonly char[] delimiters;


        /// <summary>
        /// Construct a new CSV file writer for a generic TextWriter
        /// </summary>
        public CsvWriter(TextWriter writer, CsvSettings settings = null, 
            IFormatProvider formatProvider = null)
        {
            settings = settings ?? CsvSettings.Default;
            // Without an explicit provider the writer's own FormatProvider is used, both for
            // formatting values and for choosing the delimiter below.
            formatProvider = formatProvider ?? writer.FormatProvider;
            this.writer = writer;
            this.formatProvider = formatProvider;
            firstColumn = true;
            // A '\0' quote setting means unspecified, so the writer uses '"'; doubleQuote is then
            // the escaped form written for each quote inside a field.
            quoteChar = settings.QuoteChar == '\0' ? '"' : settings.QuoteChar;
            doubleQuote = new string(quoteChar, 2);
            lineBreakForm = settings.LineBreakForm;
            newLine = LineBreaks.GetLineBreak(lineBreakForm);
            removeControlChars = settings.RemoveControlChars;
            delimiter = settings.ColumnDelimiter;
            if (delimiter == '\0') {
                // Starts from the invariant list separator (a comma) and switches to the culture's
                // separator only when the provider is a CultureInfo whose separator is one
                // character, e.g. ';'. Any other provider keeps the comma.
                delimiter = CultureInfo.InvariantCulture.TextInfo.ListSeparator[0];
                string listSeparator;
                if (this.formatProvider is CultureInfo 
                    && (listSeparator = ((CultureInfo)this.formatProvider)
                    .TextInfo.ListSeparator).Length == 1) {
                        delimiter = listSeparator[0];
                }
            }
            var lineBreakChars = LineBreaks.GetLineBreakChars();
            delimiters = new char[2 + lineBreakChars.Length];
            delimiters[0] = delimiter;
            delimiters[1] = quoteChar;
            // The shared line break array is copied into this writer's own array after the
            // delimiter and quote entries.
            lineBreakChars.CopyTo(delimiters, 2);
        }

        /// <summary>
        /// Construct a new CSV file writer 
        /// </summary>
        public CsvWriter(TextWriter writer, IFormatProvider culture): this(writer, null, culture) { }

        /// <summary>
        /// Construct a new CSV file writer 
        /// </summary>
        public CsvWriter(Stream stream, CsvSettings settings = null, 
            IFormatProvider culture = null): 
            this(new StreamWriter(stream, (settings ?? CsvSettings.Default).Encoding ?? Encoding.UTF8), settings, culture) { }

        
        /// <summary>
        /// Construct a new CSV file writer for the named file
        /// </summary>
        public CsvWriter(string file, CsvSettings settings = null, 
            IFormatProvider culture = null): 
            this(File.Create(file), settings, culture) { }


        #region Close() Dispose() Members

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && writer != null) {
                // Closes the underlying writer, and with it any stream the stream or file
                // constructors opened; a second Dispose does nothing.
                writer.Dispose();
                writer = null;
            }
        }

        #endregion

        public TextWriter TextWriter { get { return writer; } }

        #region Write Members

        /// <summary>
        /// A null field still writes the delimiter, giving an empty field.
        /// </summary>
        public void Write(string content)
        {
            if (writer == null)
                throw new ObjectDisposedException("Can not access closed CsvWriter");
            if (!firstColumn) {
                writer.Write(delimiter);
            }
            firstColumn = false;
            if (content != null) {
                if (removeControlChars) {
                    var s = new StringBuilder(content);
                    for (int i = 0; i < s.Length; i++) {
                        char ch = s[i];
                        if (Char.IsControl(ch) && !Char.IsWhiteSpace(ch)) {
                            // Steps i back so the character that moved into position i is checked
                            // on the next pass; whitespace control characters such as tab are
                            // kept.
                            s.Remove(i--, 1);
                        }
                    }
                    // The string is rebuilt only when something was removed.
                    if (s.Length != content.Length) {
                        content = s.ToString();
                    }
                }
                bool quoted = false;
                // With ',' as delimiter, a"b,c is written as "a""b,c"; a value with no special
                // characters is written unchanged and unquoted.
                if (content.IndexOfAny(delimiters) != -1) {
                    quoted = true;
                    writer.Write(quoteChar);
                    content = content.Replace(quoteChar.ToString(), doubleQuote);
                    // Line breaks are only normalized here, because any line break character in a
                    // field forces quoting.
                    content = LineBreaks.Normalize(content, lineBreakForm);
                }
                writer.Write(content);
                if (quoted) {
                    writer.Write(quoteChar);
                }
            }
        }

        public void Write(string format, params object[] values) {
            // The format string is expanded with the writer's format provider, and the result is
            // written as a single field.
            Write(string.Format(formatProvider, format, values));
        }

        public void Write(bool value) {
            Write(Convert.ToString(value, formatProvider));
        }

        public void Write(char value) {
            Write(Convert.ToString(value, formatProvider));
        }

        public void Write(short value) {
            Write(Convert.ToString(value, formatProvider));
        }

        public void Write(int value) {
            Write(Convert.ToString(value, formatProvider));
        }

        public void Write(long value) {
            Write(Convert.ToString(value, formatProvider));
        }

        public void Write(decimal value) {
            Write(Convert.ToString(value, formatProvider));
        }

        public void Write(float value) {
            Write(Convert.ToString(value, formatProvider));
        }

        public void Write(double value) {
            Write(Convert.ToString(value, formatProvider));
        }

        public void Write(DateTime value)
        {
            // A value at midnight is written as a short date only; a value whose date part has
            // zero ticks is written as a short time only; anything else uses the general format. A
            // value of zero ticks overall takes the first branch.
            if (value.TimeOfDay.Ticks == 0L) {
                Write(value.ToString("d", formatProvider));
            }
            else if (value.Date.Ticks == 0L) {
                Write(value.ToString("t", formatProvider));
            }
            else {
                Write(value.ToString(formatProvider));
            }
        }

        public void Write(DateTime value, string format) {
            Write(value.ToString(format, formatProvider));
        }

        public void Write(DateTimeOffset value) {
            // The value is converted to local time before formatting, so its offset is not
            // written.
            Write(value.LocalDateTime.ToString(formatProvider));
        }

        public void Write(object value) {
            // Boxed DateTime and DateTimeOffset values are routed to their own overloads; for
            // anything else, Convert.ToString turns null into an empty string, so a null value
            // writes an empty field.
            if (value is DateTime) {
                Write((DateTime)value);
            }
            else if (value is DateTimeOffset) {
                Write((DateTimeOffset)value);
            }
            else {
                Write(Convert.ToString(value, formatProvider));
            }
        }

        public void WriteRecord(System.Collections.IEnumerable record)
        {
            // An empty sequence writes only the line break.
            foreach (var o in record) Write(o);
            EndRecord();
        }

        public void WriteRecord(params object[] data) {
            // The cast is needed because passing the array directly would resolve back to this
            // params overload and recurse.
            WriteRecord((System.Collections.IEnumerable)data);
        }


        public void EndRecord() {
            writer.Write(newLine);
            firstColumn = true;
        }
        #endregion
    }

    /// <summary>
    /// Options shared by CsvReader and CsvWriter: '\0' delimiter or quote means automatic, the zero
    /// LineBreakForm is CRLF, and a null Encoding becomes UTF-8 in the stream constructors.
    /// </summary>
    public class CsvSettings
    {
        public char ColumnDelimiter;
        public char QuoteChar;
        public LineBreakForm LineBreakForm;
        public System.Text.Encoding Encoding;
        public bool RemoveControlChars;

        public CsvSettings() { }
        public CsvSettings(char columnDelimiter) { ColumnDelimiter = columnDelimiter; }

        /// <summary>
        /// Used whenever no settings are passed; its fields are public and writable, so changes to
        /// it apply to every reader and writer later built without settings.
        /// </summary>
        public readonly static CsvSettings Default = new CsvSettings();
    }
}
