using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace LanlaNia.BackupRestore
{
    /// <summary>
    /// Exception to be thrown when reader finds invalid character
    /// in a file
    /// </summary>
    public class FileFormatException: FormatException
    {
        /// <summary>
        /// Formats the offending code point as four hex digits, e.g. U+0007 for a bell character.
        /// </summary>
        public FileFormatException(char ch)
            : base(string.Format("Invalid character U+{0:X4} found in CSV file", Convert.ToInt16(ch)))
        {
        }
    }


    /// <summary>
    /// Read Comma Separated Value (CSV) file via .NET TextReader in a IDataReader-like way.
    /// </summary>
    /// <remarks>
    /// The reader can recognize comma, semicolon,  tab or bar as the column delimiter 
    /// and tries, after successfully reading the first non-blank column value, to guess 
    /// the file delimiter. Once the column delimiter character is known, the reader 
    /// subsequently  expects that character between the columns.
    /// </remarks>
    public class CsvReader: IDisposable
    {
        private TextReader reader;
        /// <summary>
        /// A '\0' delimiter or quote character means "not yet known"; Read then accepts any of the
        /// candidates and locks in the first one it meets.
        /// </summary>
        private char delimiter, quoteChar;
        private readonly string lineBreak;
        private readonly bool removeControlChars;
        private List<StringBuilder> values;
        private int count;

        /// <summary>
        /// Construct a new CSV file reader from a generic TextReader.
        /// </summary>
        /// <param name="reader">File reader</param>
        public CsvReader(TextReader reader, CsvSettings settings = null)
        {
            this.reader = reader;
            settings = settings ?? CsvSettings.Default;
            quoteChar = settings.QuoteChar;
            delimiter = settings.ColumnDelimiter;
            lineBreak = LineBreaks.GetLineBreak(settings.LineBreakForm);
            removeControlChars = settings.RemoveControlChars;
        }


        /// <summary>
        /// Construct a new CSV file reader for the named file
        /// </summary>
        /// <param name="path">The file path</param>
        /// <param name="settings">
        /// The CSV settings to use. Optional, defaults to CsvSettings.Default.
        /// </param>
        public CsvReader(string path, CsvSettings settings = null): 
            this(File.OpenRead(path), settings)
        {
        }


        /// <summary>
        /// Construct a new CSV file reader for the named stream
        /// </summary>
        /// <param name="stream">The data stream</param>
        /// <param name="settings">
        /// The CSV settings to use. Optional, defaults to CsvSettings.Default.
        /// </param>
        public CsvReader(Stream stream, CsvSettings settings = null): 
            this(new StreamReader(stream, (settings ?? CsvSettings.Default).Encoding 
                ?? Encoding.UTF8), settings)
        {
        }


        // Mimics IDbReader.Close()
        public void Close()
        {
            Dispose();
        }


        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && reader != null) {
                reader.Dispose();
                reader = null;
            }
        }

        #endregion


        public TextReader TextReader
        {
            get { return this.reader; }
        }

        #region IDataReader (base) members

        public int FieldCount { get { return count; } }

        public string this[int i]
        {
            get { return values[i].ToString(); }
        }

        public string[] GetRecord() {
            var record = new string[count];
            for (int i = 0; i < record.Length; i++) { 
                record[i] = values[i].ToString();
            }
            return record;
        }
        #endregion

        /// <summary>
        /// Advance the reader to the next record.
        /// </summary>
        /// <returns>
        /// true if there are more records; otherwise, false.
        /// </returns>
        public bool Read()
        {
            if (reader == null)
                throw new ObjectDisposedException("Can not access closed CsvReader");
            // The field builders are reused across records, so FieldCount rather than values.Count
            // gives the current record's width.
            count = 0;
            // skip any blank lines
            char ch;
            do {
                ch = ReadChar();
            }
            while (IsEOL(ch));
            if (IsEOF(ch)) return false;
            do 
            {
                StringBuilder s = AddField();
                ch = SkipBlanks(ch);
                if (IsQuoteChar(ch)) {
                    // The first quote character found fixes the quote character for the rest of
                    // the file.
                    quoteChar = ch;
                    while (!IsEOF(ch = ReadChar())) {
                        if (IsEOL(ch)) {
                            // ReadChar has already folded every break to LF, so an embedded break
                            // is stored in the configured line break form.
                            s.Append(lineBreak);
                            continue;
                        }
                        if (IsQuoteChar(ch)) {
                            ch = ReadChar();
                            // A quote followed by a delimiter, line end or end of file closes the
                            // field.
                            if (IsColumnBreak(ch)) {
                                break;
                            }
                            // A doubled quote adds one quote character; a lone quote followed by
                            // anything else is kept together with that character.
                            if (!IsQuoteChar(ch)) {
                                s.Append(quoteChar);
                            }
                        }
                        s.Append(ch);
                    }
                }
                else {
                    int trimlength = -1;
                    while (!IsColumnBreak(ch)) {
                        // Remembers where the run of trailing blanks began, so an unquoted value
                        // such as "ab  " is cut back to "ab" once the field ends.
                        trimlength = IsBlank(ch) ? trimlength < 0 ? 
                            s.Length : trimlength : -1;
                        s.Append(ch);
                       ch = ReadChar();
                    }
                    if (trimlength >= 0) {
                        s.Length = trimlength;
                    }
                }
                if (IsDelimiter(ch = SkipBlanks(ch)))
                {
                    // The first delimiter character actually seen becomes the file's delimiter, so
                    // later candidates are read as data.
                    delimiter = ch;
                    // Special case: a line with a trailing
                    // delimiter has an additional empty field
                    if (IsEOL(ch = ReadChar()) || IsEOF(ch)) {
                        AddField();
                    }
                }
            } while (!IsEOF(ch) && !IsEOL(ch));
            return true;
        }


        /// <summary>
        /// Reads the next character from the CSV file
        /// </summary>
        protected char ReadChar()
        {
          int ch;
          char c;
          for (;;) {
            ch = reader.Read();
            if (ch == -1)
              return '\0';
            c = Convert.ToChar(ch);
            // CR, CRLF, LS and PS all come back as a single LF, so the parser only has to test for
            // '\n'.
            if (LineBreaks.IsEOL(c)) {
              if (c == '\r' && reader.Peek() == '\n') {
                reader.Read();
              }
              c = '\n';
            }
            // Whitespace control characters such as tab and LF pass through; other control
            // characters are dropped or raise FileFormatException.
            if (!Char.IsControl(c) || Char.IsWhiteSpace(c)) {
              break;
            }
            if (removeControlChars)
                continue;
            throw new FileFormatException(c);
          }

          return c;
        }

        protected char SkipBlanks(char ch)
        {
            while (IsBlank(ch))
                ch = ReadChar();
            return ch;
        }

        protected StringBuilder AddField()
        {
            // Builders are created lazily and reused for each record to avoid allocating a new set
            // per line.
            if (values == null)
            {
                values = new List<StringBuilder>();
            }
            if (count == values.Count) {
                values.Add(new StringBuilder());
            }
            var sb = values[count++];
            sb.Length = 0;
            return sb;
        }

        /// <summary>
        /// '\0' stands for end of file, so a NUL inside the data cannot be told apart from the end
        /// of input.
        /// </summary>
        protected static bool IsEOF(char ch) { return ch == '\0'; }
        protected static bool IsEOL(char ch) { return ch == '\n'; }
        protected bool IsBlank(char ch) { 
            // A tab used as the delimiter is not a blank, so tab-separated empty fields are not
            // skipped over.
            return !IsDelimiter(ch) && (ch == ' ' || ch == '\t'); 
        }
        protected bool IsQuoteChar(char ch)
        {
            return ch != '\0' && (ch == quoteChar || quoteChar == '\0' 
                && (ch == '"' || ch == '\''));
        }

        protected bool IsDelimiter(char ch) {
            return ch != '\0' && (ch == delimiter || delimiter == '\0'
              && (ch == ',' || ch == ';' || ch == '\t' || ch == '|'));
        }

        protected bool IsColumnBreak(char ch)
        {
            return IsEOF(ch) || IsEOL(ch) || IsDelimiter(ch);
        }
    }
}
