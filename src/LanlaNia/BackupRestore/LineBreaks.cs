using System;
using System.Linq;
using System.Text;

namespace LanlaNia.BackupRestore
{
    /// <summary>
    /// Specifies the line break options to use in CSV string values.
    /// </summary>
    public enum LineBreakForm { 
        /// <summary>
        /// CRLF is zero because it is the only form that needs two characters; every other member's
        /// value is its own line break character.
        /// </summary>
        CRLF = 0,   // "\r\n"
        CR = '\r',  // "\r"
        LF = '\n',  // "\n"
        LS = '\x2028',// Line Separator code point 
        PS = '\x2029' // Paragraph Separator code point
    }



    public static class LineBreaks
    {

        private static readonly char[] lineBreakChars = 
            new char[]{ '\r', '\n', '\x2028', '\x2029' };


        /// <summary>
        /// Get the line break string for the specified convention.
        /// </summary>
        public static string GetLineBreak(LineBreakForm form)
        {
            // Casting a non-CRLF member to char yields its single break character, so only CRLF
            // needs a literal.
            return form == LineBreakForm.CRLF ? "\r\n" : ((char)form).ToString();
        }


        /// <summary>
        /// Check if the string contains any known  line break 
        /// characters.
        /// </summary>
        /// <param name="value">
        /// String to check.
        /// </param>
        /// <returns>
        /// True if there is at least one line break character in the string, false otherwise.
        /// </returns>
        public static bool HasLineBreaks(string value) {
          // Null and empty strings report no line breaks instead of throwing.
          return string.IsNullOrEmpty(value) ? false 
              : value.IndexOfAny(lineBreakChars) >= 0;
        }


        /// <summary>
        /// Check if the character is a line break, i.e one of 4 known line break
        /// convention characters, namely the carriage return (CR), line feed (LF), the Line 
        /// Separator (U+2028) or the Paragraph Separator (U+2029)
        /// </summary>
        /// <param name="ch">
        /// The character to check.
        /// </param>
        /// <remarks>
        /// This method distinguishes line feed as a line break, unlike Char.IsWhiteSpace(ch) 
        /// that does not. 
        /// </remarks>
        public static bool IsEOL(char ch) {
            return ch == lineBreakChars[0] || ch == lineBreakChars[1]
                || ch == lineBreakChars[2] || ch == lineBreakChars[3];
        }

        /// <summary>
        /// Gets line break characters (CR, LF, LS or PS) for known line conventions in 
        /// an array to be employed by the String.IndexOfAny() method.
        /// </summary>
        public static char[] GetLineBreakChars()
        {
            // Returns the shared array itself, so a caller that modifies it changes what every
            // method here treats as a line break.
            return lineBreakChars;
        }


        /// <summary>
        /// Replace for line breaks of form other than the specified by the LineBreakForm.
        /// </summary>
        public static string Normalize(string value, LineBreakForm form = LineBreakForm.CRLF)
        {
            if (!string.IsNullOrEmpty(value)) {
                var chForm = (char)form;
                int start = 0, last = value.Length - 1;
                var lineBreak = GetLineBreak(form);
                StringBuilder s = null;
                int pos = 0;
                // A CR immediately followed by LF is handled as one CRLF break; all other break
                // characters count one at a time.
                while ((pos = value.IndexOfAny(lineBreakChars, pos)) >= 0) {
                    char ch;
                    int breakPos = pos;
                    if ((ch = value[pos]) == '\r' && pos < last 
                        && value[pos + 1] == '\n') {
                        // Marks a CRLF pair with '\0', which never equals a single-character form,
                        // so a CRLF is kept only when the target form is CRLF.
                        ch = '\0';
                        pos++;
                    }
                    // Breaks already in the target form are copied unchanged; the builder is
                    // created only at the first break that must be replaced, e.g. "a\nb" to CRLF
                    // gives "a\r\nb".
                    if (ch != chForm) {
                        (s ?? (s = new StringBuilder())).
                            Append(value, start, breakPos - start).
                            Append(lineBreak);
                        // Skips past both characters of a CRLF pair, because pos was advanced onto
                        // the LF.
                        start = pos + 1;
                    }
                    pos++;
                }
                if (s != null) {
                    return s.Append(value, start, last + 1 - start).ToString();
                }
            }
            // Null, empty, or already-normalized input is returned as the same instance.
            return value;
        }
    }
}
