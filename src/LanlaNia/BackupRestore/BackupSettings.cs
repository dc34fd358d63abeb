using System;
using System.Linq;
using System.Configuration;
using System.Net.Http.Headers;
using System.Reflection;

namespace LanlaNia.BackupRestore
{
public sealed class BackupSettings : Settings
{
	public BackupSettings()
	{
		// Backups default to tab-separated fields, double-quote quoting and control characters
		// stripped.
		this.CsvSettings.ColumnDelimiter	= '\t';
		this.CsvSettings.QuoteChar			= '"';
		this.CsvSettings.RemoveControlChars	= true;

		Folder								= "";
	}

	/// <summary>
	/// Path to save backup files in
	/// </summary>
	public string Folder { get; set; }

	/// <summary>
	/// Auxiliary flags.
	/// </summary>
	public Backup.DebugFlags DebugFlags { get; set; }

	/// <summary>
	/// Handle individual argument
	/// </summary>
	/// <param name="position">Zero-based position in the command line.</param>
	/// <param name="option">Option, in format abcd for /abcd.</param>
	/// <param name="value">Option value, may be null.</param>
	/// <returns>True if the argument was recognized.</returns>
	protected override bool HandleArgument( int position, string option, string value )
	{
		// Options known to the base settings take precedence, and only the rest are handled here.
		if( !base.HandleArgument( position, option, value ) )
		{
			switch( option )
			{
				case "f":
				case "folder":
					Folder = value;
					break;

				// Backup type
				case "t":
				case "type":
					// Only incr and full are accepted. The value is not stored, since each table
					// picks incremental or full mode itself.
					switch( value )
					{
						case "incr":
						case "full":
							break;
						default:
							return false;
					}
					break;

				case "debug":
					// Names are matched ignoring case, so skipfiles sets SkipFiles.
					if( !Enum.TryParse<Backup.DebugFlags>( value, true, out Backup.DebugFlags flags ) )
						return false;
					DebugFlags = flags;
					break;

				default:
					return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Load configurable parameters from config file.
	/// </summary>
	/// <param name="appSettings">Contents of section <c>appSetting</c> of the Configuration file belonging to the calling assembly.</param>
	public override void LoadConfiguration( System.Collections.Specialized.NameValueCollection appSettings )
	{
		base.LoadConfiguration( appSettings );

		string s;

		// An empty or missing key keeps the current folder.
		if( !string.IsNullOrEmpty( s = appSettings[ "folder" ] ) )
			Folder = s;
	}

	public override REST.API CreateClient()
	{
		REST.API client = base.CreateClient();

		// The User-Agent is talvofen plus the first three parts of the assembly version.
		client.Client.DefaultRequestHeaders.UserAgent.Add( new ProductInfoHeaderValue( "talvofen", typeof( Backup ).GetTypeInfo().Assembly.GetName().Version.ToString( 3 ) ) );

		return client;
	}
}

}
