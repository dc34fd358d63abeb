/*
 * Holds the connection and CSV options for a backup or restore run and fills them from two
 * sources. LoadConfiguration reads an app-settings collection and throws SettingsErrorException on
 * a bad value. ParseArguments passes each command-line argument to the overridable HandleArgument
 * and returns false at the first one it rejects. Both routes turn any URL into its canonical form
 * with TryParseApiUrl before assigning Uri, and GetDBId depends on that form.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LanlaNia.BackupRestore;
using LanlaNia.REST;

namespace LanlaNia.BackupRestore
{
    public abstract class Settings
    {
        protected Settings()
        {
            // These defaults stand until a key or an argument overrides them: a 20-minute client
            // timeout, UTF-8 text and CRLF line breaks.
            Timeout = TimeSpan.FromSeconds(1200);

            Progress = new Progress();
            CsvSettings = new CsvSettings()
            {
                Encoding = Encoding.UTF8,
                LineBreakForm = LineBreakForm.CRLF
            };
        }

        public Uri Uri
        {
            get { return uri; }
            set
            {
                Uri apiUri;
                // The value is parsed again, so the stored URI is always the canonical one. For
                // example, an absolute URI with the path /db/42/x is stored with the path
                // /api/v2/42/ under the same scheme and host.
                if (value == null || !value.IsAbsoluteUri || !TryParseApiUrl(value.ToString(), out apiUri))
                {
                    throw new ArgumentException();
                }

                uri = apiUri;
            }
        }

        public string GetDBId()
        {
            // Uri must be set first, or this throws. For the path "/api/v2/42/", from is 8 and
            // finish is 10, so the result is "42". The lookup of finish depends on the trailing
            // slash that the setter guarantees.
            var locationPath = Uri.AbsolutePath;
            var from = locationPath.IndexOf("/api/v2/") + "/api/v2/".Length;
            var finish = locationPath.IndexOf('/', from + 1);
            return locationPath.Substring(from, finish - from);
        }


        public virtual API CreateClient()
        {
            // Use the higher levels of the protocol
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            return new API(Uri, User, Password)
            {
                Client = { Timeout = Timeout }
            };
        }

        public static bool TryParseApiUrl(string anyUrl, out Uri apiUri)
        {
            apiUri = null;

            // Group 1 is the marker: the start of the string, "/db/", "/api/" or "/api/v2/". Group
            // 2 is the id, which is digits, optionally followed by a dash and one digit, as in
            // "42-1". The id must end the string or be followed by a slash.
            var match = Regex.Match(anyUrl, @"(^|/db/|/api/|/api/v2/)(\d+(?:-\d)?)(?:/.*|$)", RegexOptions.IgnoreCase);
            if (match.Success && match.Groups.Count == 3)
            {
                // A bare id matches at index 0 and gets the fixed base. In any other case the text
                // before the marker becomes the base, so both /db/42 and /api/v2/42/rows map to
                // base + "/api/v2/42/".
                return Uri.TryCreate((match.Groups[1].Index == 0
                                       ? "https://www.lanlania.net/secure"
                                       : anyUrl.Substring(0, match.Groups[1].Index))
                                   + "/api/v2/" + match.Groups[2].Value + "/", UriKind.Absolute, out apiUri);
            }
            return false;
        }

        public string User { get; set; }
        public string Password { get; set; }
        public TimeSpan Timeout { get; set; }

        public CsvSettings CsvSettings { get; private set; }
        public Progress Progress { get; private set; }
        /// <summary>
        /// These are fields rather than properties, which lets HandleArgument pass them by ref to
        /// Array.Resize. Null means no list was given.
        /// </summary>
        public string[] Tables;
        public string[] ExcludeTables;
        public bool Verbose { get; set; }
        public bool BreakOnFirstError { get; set; }

        private Uri uri;

        /// <summary>
        /// A key changes a setting only when it is present and non-empty; Verbose is the exception.
        /// Timeout and BreakOnFirstError are not read here.
        /// </summary>
        public virtual void LoadConfiguration(NameValueCollection appSettings)
        {
            var value = appSettings["url"];
            if (!string.IsNullOrEmpty(value))
            {
                Uri apiUri;
                if (!TryParseApiUrl(value, out apiUri))
                {
                    throw new SettingsErrorException("url: invalid value");
                }

                Uri = apiUri;
            }

            value = appSettings["user"];
            if (!string.IsNullOrEmpty(value))
            {
                User = value;
            }

            value = appSettings["password"];
            if (!string.IsNullOrEmpty(value))
            {
                Password = value;
            }

            value = appSettings["encoding"];
            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    // GetEncoding throws for an unknown name, and the catch reports any such
                    // failure as a SettingsErrorException.
                    CsvSettings.Encoding = Encoding.GetEncoding(value);
                }
                catch
                {
                    throw new SettingsErrorException("encoding: Invalid value");
                }
            }


            value = appSettings["linebreak"];
            if (!string.IsNullOrEmpty(value))
            {
                LineBreakForm linebreak;
                // Member names are matched case-sensitively, so "crlf" is rejected.
                if (!Enum.TryParse(value, out linebreak))
                {
                    throw new SettingsErrorException("linebreak: Expected CR, LF or CRLF");
                }
                CsvSettings.LineBreakForm = linebreak;
            }

            value = appSettings["delimiter"];
            if (!string.IsNullOrEmpty(value))
            {
                if (value.Length != 1)
                {
                    throw new SettingsErrorException("delimiter: Expected single character");
                }
                
                CsvSettings.ColumnDelimiter = value[0];
            }

            value = appSettings["quote"];
            if (!string.IsNullOrEmpty(value))
            {
                if (value.Length != 1)
                {
                    throw new SettingsErrorException("quote: Expected single character");
                }

                CsvSettings.QuoteChar = value[0];
            }

            // This line always assigns. Any non-empty value, even "false", turns Verbose on, and a
            // missing key turns it off.
            Verbose = !string.IsNullOrEmpty(appSettings["verbose"]);

            value = appSettings["table"];
            if (!string.IsNullOrEmpty(value))
            {
                // "A;B" gives ["A","B"]. The new list replaces any earlier one instead of
                // extending it.
                Tables = value.Split(';');
            }

            value = appSettings["exclude"];
            if (!string.IsNullOrEmpty(value))
            {
                ExcludeTables = value.Split(';');
            }

        }

        public bool ParseArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // An option has the form "-name" or "-name=value", where the name uses letters a
                // to z in either case. An argument that does not match, such as a URL, keeps a
                // null option and passes its full text as the value.
                var match = Regex.Match(args[i], @"^-(?<opt>[a-z]+)(=(?<val>.+))?$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.ExplicitCapture);

                string option = null;
                var value = args[i];
                if (match.Success)
                {
                    option = match.Groups[1].Value.ToLowerInvariant();
                    // With ExplicitCapture, group 1 is opt and group 2 is val. When "=value" is
                    // absent, group 2's Value is "", which the flag options require.
                    value = match.Groups.Count > 2 ? match.Groups[2].Value : "";
                }

                // Arguments before the rejected one have already been applied when false is
                // returned.
                if (!HandleArgument(i, option, value))
                {
                    return false;
                }
            }
            return true;
        }

        protected virtual bool HandleArgument(int position, string option, string value)
        {
            // Only the first argument may be a bare URL. A bare argument in any other position
            // reaches the switch with a null option and falls to default.
            if (position == 0 && option == null)
            {
                Uri apiUri;
                if (!TryParseApiUrl(value, out apiUri))
                {
                    return false;
                }

                Uri = apiUri;
            }
            else
            {
                switch (option)
                {
                    case "user":
                    case "u":
                        User = value;
                        break;

                    case "password":
                    case "p":
                        Password = value;
                        break;

                    case "encoding":
                    case "e":
                        try
                        {
                            CsvSettings.Encoding = Encoding.GetEncoding(value);
                        }
                        catch
                        {
                            return false;
                        }
                        break;

                    case "linebreak":
                    case "l":
                        LineBreakForm linebreak;
                        if (!Enum.TryParse(value, out linebreak))
                        {
                            return false;
                        }
                        CsvSettings.LineBreakForm = linebreak;
                        break;

                    case "delimiter":
                    case "d":
                        // "-d" with no value gives an empty string and fails here, as does any
                        // value longer than one character.
                        if (value.Length != 1)
                        {
                            return false;
                        }

                        CsvSettings.ColumnDelimiter = value[0];
                        break;

                    case "quote":
                    case "q":
                        if (value.Length != 1)
                        {
                            return false;
                        }

                        CsvSettings.QuoteChar = value[0];
                        break;

                    case "break":
                    case "b":
                        // Flags take no value, so "-b=1" returns false.
                        if (value.Length != 0)
                        {
                            return false;
                        }

                        BreakOnFirstError = true;
                        break;

                    case "exclude":
                    case "x":
                        // Exclusions are refused once a table list exists, whether it came from
                        // configuration or an earlier -a. For example, "-a=T -x=U" fails at -x.
                        if (Tables != null)
                        {
                            return false;
                        }

                        // Repeated options grow the array by one slot each, so "-x=A -x=B" gives
                        // ["A","B"]. A list set by LoadConfiguration is extended, not replaced.
                        if (ExcludeTables == null)
                        {
                            ExcludeTables = new[] { value };
                        }
                        else
                        {
                            Array.Resize(ref ExcludeTables, ExcludeTables.Length + 1);
                            ExcludeTables[ExcludeTables.Length - 1] = value;
                        }
                        break;

                    case "table":
                    case "a":
                        if (Tables == null)
                        {
                            Tables = new[] { value };
                        }
                        else
                        {
                            Array.Resize(ref Tables, Tables.Length + 1);
                            Tables[Tables.Length - 1] = value;
                        }
                        break;

                    case "verbose":
                    case "v":
                        if (value.Length != 0)
                        {
                            return false;
                        }

                        Verbose = true;
                        break;

                    // An unknown option name, or a bare argument after the first position, ends
                    // parsing with false.
                    default:
                        return false;

                }
            }

            return true;
        }
    }
}
