using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LanlaNia.REST;

namespace LanlaNia.BackupRestore
{
public static class Backup
{
	[Flags]
	public enum DebugFlags
	{
		SkipFiles = 1,
	}

	private const string kFilesSubFolder = "files";

	public static void Process( BackupSettings settings, bool tryReadOldSchema = false )
	{
		Progress progress = settings.Progress;
		try
		{
			// Create backup folder if not exists
			if( !Directory.Exists( settings.Folder ) )
				Directory.CreateDirectory( settings.Folder );

			// Build backup filenames
			string backupFile = Path.Combine( settings.Folder, settings.GetDBId() + ".talvofen" );

			// Create client
			using( REST.API client = settings.CreateClient() )
			{
				// Step 1: connect to the database
				ProgressUtils.Progress( progress, "Connecting to {0}", client.Client.BaseAddress );

				// Step 2: determine backup scope
				REST.Database database = client.Describe( ProgressUtils.GetCancellationToken( progress ) );
				ProgressUtils.Progress( progress, "Backing up {0}", database.Name );

				// FileShare.None keeps the map file locked for the whole run, which
				// VerifyBackupFolder relies on to detect a concurrent backup. OpenOrCreate lets
				// the first run start with an empty file.
				using( FileStream backupStream = new FileStream( backupFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None ) )
				{
					// Step 3: read or make table map
					IEnumerable<Mapping.Table> map = Mapping.Read( backupStream );
					if( map == null || !map.Any() )
					{
						// Despite attempt to use archived schema, update the mapping to ensure tables backed out
						map = (
							from t in database.Tables
							select new Mapping.Table( t.RecordName ) ).ToArray();
						if( tryReadOldSchema )
						{
							// Read schema files instead of the map file
							bool anyUpdated = false;
							foreach( Mapping.Table m in map )
							{
								string schemaFile = Path.Combine( settings.Folder, Path.ChangeExtension( m.File, ".schema.csv" ) );
								// This uses |= rather than ||, so every table's schema file is
								// tried even after one succeeds.
								anyUpdated |= TryConvertOldSchema( schemaFile, m );
							}
							// The map is written here only if at least one schema file converted;
							// otherwise it is first written after a full table backup.
							if( anyUpdated ) UpdateMapFile( backupStream, map );
						}
					}
					else
					{
						// Check if any table is missing in the new schema
						var existing = from m in map where database.Tables.Any( t => string.Equals( m.Database, t.RecordName, StringComparison.OrdinalIgnoreCase ) || string.Equals( m.Database, t.Alias, StringComparison.OrdinalIgnoreCase ) ) select m;
						// Map entries match a database table by record name or alias, ignoring
						// case. Entries whose table is gone are dropped and new tables get a fresh
						// mapping. The file is rewritten only when either happens.
						var added = from t in database.Tables where !map.Any( m => string.Equals( m.Database, t.RecordName, StringComparison.OrdinalIgnoreCase ) || string.Equals( m.Database, t.Alias, StringComparison.OrdinalIgnoreCase ) ) select new Mapping.Table( t.RecordName );
						if( existing.Count() != map.Count() || added.Any() )
						{
							// Append additional tables from schema
							map = existing.Concat( added ).ToArray();
							// Backup map
							UpdateMapFile( backupStream, map );
						}
					}

					// Step 4: loop tables
					Process( client, settings.Folder, backupStream, map, settings.Tables, settings.ExcludeTables, settings.CsvSettings, settings.DebugFlags, progress );
				}
			}
		}
		catch( BackupException ) { throw; }
		catch( Exception e )
		{
			// Only the first inner exception of an AggregateException is reported. BackupException
			// is rethrown untouched above, so each error is reported once rather than at every
			// level.
			if( e is AggregateException ) e = e.InnerException;

			// When Error returns true the backup aborts with BackupException; otherwise the error
			// is swallowed and Process returns normally.
			if( ProgressUtils.Error( progress, Progress.Stage.Application, null, e ) )
				throw new BackupException( e );
		}
	}

	/// <summary>
	/// Perform backup for a set of tables.
	/// </summary>
	/// <remarks>
	/// Note: this method does not update the mapping file.
	/// </remarks>
	/// <param name="apiClient">The <see cref="LanlaNia.REST.API"/> client to use.</param>
	/// <param name="basePath">Path to copy data files to.</param>
	/// <param name="tables">List of <see cref="Mapping.Table"/>.</param>
	/// <param name="csvSettings">The CSV format settings.</param>
	/// <param name="debugFlags">Auxiliary flags.</param>
	/// <param name="progress">The progreess delegate.</param>
	public static void Process( REST.API apiClient, string basePath, IEnumerable<Mapping.Table> tables, CsvSettings csvSettings, DebugFlags debugFlags, Progress progress )
	{
		// Without a map stream the mapping file is never rewritten, and null filters select every
		// table in tables.
		Process( apiClient, basePath, null, tables, null, null, csvSettings, debugFlags, progress );
	}

	private static void Process( REST.API apiClient, string basePath, Stream mapStream,
		IEnumerable<Mapping.Table> tables, IEnumerable<string> tableFilter, IEnumerable<string> excludeFilter,
		CsvSettings csvSettings, DebugFlags debugFlags, Progress progress )
	{
		// Assign filter
		if( tableFilter == null ) tableFilter = from t in tables select t.Database;
		// Append exclusions
		if( excludeFilter != null ) tableFilter = from t in tableFilter where !excludeFilter.Contains( t ) select t;
		// After filling the list calculate total
		int tableIndex = 0, tableCount = tableFilter.Count();

		// Prepare each table
		foreach( string currentTable in tableFilter )
		{
			// tableIndex is zero-based and counts the tables already handled, failed ones
			// included. Exclusions match names exactly, while the lookup below ignores case.
			ProgressUtils.TableProgress( progress, tableIndex, tableCount, currentTable );

			try
			{
				// Step 5: find table in map
				Mapping.Table table = ( from t in tables where string.Equals( t.Database, currentTable, StringComparison.OrdinalIgnoreCase ) select t ).FirstOrDefault();
				// A filter name missing from the map fails only this table unless Error asks to
				// abort. After a full backup the map is rewritten at once, so mappings already
				// updated survive a later failure.
				if( table == null ) throw new SettingsErrorException( "Table \"" + currentTable + "\" not found" );

				// Step 6: perform the backup
				if( ProcessTable( apiClient, basePath, table, csvSettings, debugFlags, progress ) )
					// update mapping file when new data is downloaded
					if( mapStream != null ) UpdateMapFile( mapStream, tables );
			}
			catch( BackupException ) { throw; }
			catch( Exception e )
			{
				if( e is AggregateException ) e = e.InnerException;

				if( ProgressUtils.Error( progress, Progress.Stage.Table, currentTable, e ) )
					throw new BackupException( e );
			}

			// Count done tables
			tableIndex++;
		}
	}

	/// <summary>
	/// Backup the specified <paramref name="table"/>.
	/// </summary>
	/// <param name="apiClient">The <see cref="LanlaNia.REST.API"/> client to use.</param>
	/// <param name="basePath">Path to copy data files to.</param>
	/// <param name="table">The <see cref="Mapping.Table"/> to update.</param>
	/// <param name="csvSettings">The CSV format settings.</param>
	/// <param name="debugFlags">Auxiliary flags.</param>
	/// <param name="progress">The progreess delegate.</param>
	public static bool ProcessTable( REST.API apiClient, string basePath, Mapping.Table table, CsvSettings csvSettings, DebugFlags debugFlags, Progress progress )
	{
		// True means an incremental pass; any check below that fails switches to a full backup.
		bool modifiedAll = true;

		string dataFile = table.File;
		// Relative data file names are resolved against the backup folder.
		if( !Path.IsPathRooted( dataFile ) ) dataFile = Path.Combine( basePath, dataFile );

		try
		{
			// Step 1: get table schema
			ProgressUtils.Progress( progress, "Retrieving table schema" );
			REST.Table tableSchema = apiClient.Describe( table.Database, ProgressUtils.GetCancellationToken( progress ) );
			// Only columns of the kinds FilterSchema keeps are backed up, in server order.
			REST.Table.Column[] schema = FilterSchema( tableSchema.Columns ).ToArray();
			if( schema == null || schema.Length == 0 ) throw new InvalidDataException( "No updateable columns available" );

			// Step 2: compare with cached schema file
			string comment = null;

			// Each check is reached only when the earlier ones pass, so the first failure names
			// the reason. FindModColumnIndex returns 0 when there is no DateModified column.
			if( !File.Exists( dataFile ) )
			{
				comment = $"\"{tableSchema.RecordName}\": data is missing";
				modifiedAll = false;
			}
			else if( FindModColumnIndex( schema ) == 0 )
			{
				comment = $"\"{tableSchema.RecordName}\": no access to modification timestamp";
				modifiedAll = false;
			}
			else if( table == null || table.Columns == null || table.Columns.Length == 0 )
			{
				comment = $"\"{tableSchema.RecordName}\": schema is missing";
				modifiedAll = false;
			}
			else if( !CompareSchemaToMapping( schema, table ) )
			{
				comment = $"\"{tableSchema.RecordName}\": schema is changed";
				modifiedAll = false;
			}
			
			if( !modifiedAll )
			{
				if( comment != null ) comment += ", performing full backup";
				ProgressUtils.Warning( progress, comment ?? "Performing full backup" );
			}

			// Step 3: download rows and attachments
			ProcessTable( modifiedAll, apiClient, tableSchema.Alias, schema, dataFile, csvSettings, debugFlags, progress );

			// Step 4: update mapping from schema
			UpdateMappingFromSchema( table, schema );
		}
		catch( BackupException ) { throw; }
		catch( Exception e )
		{
			if( e is AggregateException ) e = e.InnerException;

			if( ProgressUtils.Error( progress, Progress.Stage.Table, table.Database, e ) )
				throw new BackupException( e );
		}

		// This returns true only when a full backup ran, and Process then rewrites the map.
		return !modifiedAll;
	}

	/// <summary>
	/// Backup a table's data.
	/// </summary>
	/// <param name="apiClient">The <see cref="LanlaNia.REST.API"/> client to use.</param>
	/// <param name="table">Table name or alias.</param>
	/// <param name="schema">The table schema, retrieved by <see cref="LanlaNia.REST.API.Describe"/>. Relationship and formula columns are ignored.</param>
	/// <param name="dataFile">Path name (relative or full) of the data file.</param>
	/// <param name="csvSettings">The CSV format settings.</param>
	/// <param name="debugFlags">Auxiliary flags.</param>
	/// <param name="progress">Optional callback delegate for reporting progress.</param>
	public static void ProcessTable( REST.API apiClient, string table, REST.Table.Column[] schema, string dataFile, CsvSettings csvSettings, DebugFlags debugFlags, Progress progress = null )
	{
		ProcessTable( false, apiClient, table, schema, dataFile, csvSettings, debugFlags, progress );
	}

	private static void ProcessTable( bool incremental, REST.API apiClient, string table, REST.Table.Column[] schema, string dataFile, CsvSettings csvSettings, DebugFlags debugFlags, Progress progress = null )
	{
		string tableDir	= Path.GetDirectoryName( dataFile );
		string fileDir	= Path.Combine( tableDir, kFilesSubFolder );
		string tempFile	= Path.Combine( tableDir, "_temp_" + Path.GetRandomFileName() );
		// readFile holds the rows kept by an incremental scan; null means there are none.
		string readFile = null;

		List<string> filesToRemove = new List<string>();

		try
		{
			// Step 1: query rows by alias
			ProgressUtils.Progress( progress, "Querying record list" );
			// This holds every current record id with its server modification time. In incremental
			// mode intact ids are removed, so whatever remains is downloaded. Duplicate ids would
			// make ToDictionary throw.
			Dictionary<int, DateTimeOffset> ids = apiClient.Updated( table, null, null, ProgressUtils.GetCancellationToken( progress ) ).ToDictionary( row => row.Id, row => row.Modified );

			// Step 2: find deleted and modified records
			ProgressUtils.Progress( progress, "Creating temporary storage" );

			int	deleted		= 0;
			int	notmodified = 0;

			if( incremental )
			{
				ProgressUtils.Progress( progress, "Scanning data file" );

				// Reading from final, writing to another file
				readFile = Path.Combine( tableDir, "_temp_" + Path.GetRandomFileName() );
				using( CsvReader reader = new CsvReader( dataFile, csvSettings ) )
				using( CsvWriter writer = new CsvWriter( readFile, csvSettings ) )
				{
					// Deleted and changed rows are left out of readFile, and intact rows keep
					// their original order.
					ProcessLocalRecords( reader, schema, writer, fileDir, ids, filesToRemove, out deleted, out notmodified );
				}

				ProgressUtils.Progress( progress, "{0} records deleted, {1} records intact", deleted, notmodified );
			}

			// Step 3: download modified records and ONLY the attachments that are changed
			if( ids.Count > 0 )
			{
				// The header is @row.id followed by the column names, which is what
				// ProcessLocalRecords expects.
				using( CsvWriter writer = new CsvWriter( tempFile, csvSettings ) )
				{
					writer.Write( "@row.id" );
					writer.WriteRecord( schema.Select( column => column.Name ) );

					ProgressUtils.Progress( progress, "{0} new and updated records", ids.Count );
					ProcessBatches( apiClient, writer, fileDir, table, schema, ids.Keys.ToArray(), filesToRemove, debugFlags, progress );

					// Intact rows follow the downloaded ones, so the rewritten file lists new and
					// changed records first.
					if( notmodified > 0 )
					{
						// Append intact records from the scanned data file
						using( CsvReader reader = new CsvReader( readFile, csvSettings ) )
						{
							// The first Read consumes the header that ProcessLocalRecords already
							// wrote.
							if( reader.Read() )
								while( reader.Read() )
									writer.WriteRecord( reader.GetRecord() );
						}
					}

					// Intact rows have been copied, so the scan file is no longer needed; clearing
					// readFile keeps the catch block from deleting it again.
					Utilities.DeleteFiles( readFile );
					readFile = null;
				}
			}
			else
			{
				ProgressUtils.Progress( progress, "No new and updated records" );
				// In an incremental run with nothing to download, the scanned file already holds
				// the header and every intact row, so it becomes the data file as is.
				if( readFile != null )
				{
					tempFile = readFile;
					readFile = null;
				}
				else
				{
					// No updates, write schema
					using( CsvWriter writer = new CsvWriter( tempFile, csvSettings ) )
					{
						// A full backup of an empty table still produces a file with just the
						// header.
						writer.Write( "@row.id" );
						writer.WriteRecord( schema.Select( column => column.Name ) );
					}
				}
			}

			// Replace the file
			ProgressUtils.Progress( progress, "Updating data file" );
			// The data file is replaced only once the temporary file is complete, and outdated
			// attachments are removed after that, so a failure before this point leaves both
			// untouched.
			Utilities.ReplaceDataFile( tempFile, dataFile );

			// Delete all outdated files, no longer in use
			Utilities.DeleteFiles( filesToRemove );
		}
		catch
		{
			// Delete all temp files
			Utilities.DeleteFiles( tempFile, readFile );
			throw;
		}
	}

	/// <summary>
	/// Reads existing records and retrieves needs-to-be-updated records via API.
	/// </summary>
	/// <param name="reader">Current data.</param>
	/// <param name="schema">The schema of the table.</param>
	/// <param name="writer">Output file, new data.</param>
	/// <param name="fileDir">Directory in which attachments are stored.</param>
	/// <param name="ids">Original list of records</param>
	/// <param name="deleted">Result: number of deleted records</param>
	/// <param name="filesToRemove">List of files to remove after the data file is updated.</param>
	/// <param name="notmodified">Result: number of intact records</param>
	private static void ProcessLocalRecords( CsvReader reader, REST.Table.Column[] schema, CsvWriter writer, string fileDir, Dictionary<int, DateTimeOffset> ids, List<string> filesToRemove, out int deleted, out int notmodified )
	{
		// Position of the modification timestamp column
		int modIndex = FindModColumnIndex( schema );

		deleted = 0;
		notmodified = 0;

		if( reader.Read() )
		{
			string[] header = reader.GetRecord();
			bool headerOk = false;
			// A valid header is @row.id (or id) followed by the schema names in order, ignoring
			// case. It is rewritten with the current spelling, and any mismatch fails the table.
			if( header.Length == schema.Length + 1 )
			{
				if( header[0] == "id" || header[0] == "@row.id" )
				{
					headerOk = true;
					header[0] = "@row.id";
					for( int i = 0; i < schema.Length; i++ )
					{
						if( !string.Equals( header[i + 1], schema[i].Name, StringComparison.OrdinalIgnoreCase ) )
						{
							headerOk = false;
							break;
						}
						header[i + 1] = schema[i].Name;
					}
				}
			}
			if( !headerOk ) throw new InvalidOperationException( "File structure does not match columns requested" );

			writer.WriteRecord( header );

			while( reader.Read() )
			{
				int id = Convert.ToInt32( reader[0] );

				DateTimeOffset datemodified;
				// Ids missing from the server list are deleted rows: they are not copied and their
				// attachments are queued for removal. A row is kept only when its stored timestamp
				// parses and equals the server's to the second. Otherwise the row is dropped and
				// its id stays in ids for download.
				if( !ids.TryGetValue( id, out datemodified ) )
				{
					// Check if any attachments available for deletion
					foreach( var column in FilterAttachments( schema ) )
						AddAttachmentsToDelete( filesToRemove, fileDir, id, column.Id );

					// Count deleted rows
					deleted++;
				}
				else if( DateTimeOffset.TryParse( reader[modIndex], out DateTimeOffset modified ) &&
					StripMilliseconds( datemodified ) == StripMilliseconds( modified ) )
				{
					// Records will be written in the original order, regardless
					writer.WriteRecord( reader.GetRecord() );

					// Record has not been modified and to be skiped: remove from download list
					ids.Remove( id );

					// Count intact rows
					notmodified++;
				}
			}
		}
	}

	/// <summary>
	/// Download modified records and ONLY the attachments that are changed.
	/// </summary>
	/// <param name="apiClient">REST API object.</param>
	/// <param name="writer">Output csv file.</param>
	/// <param name="filesDir">Directory to save attachments in.</param>
	/// <param name="table">The table to download records from.</param>
	/// <param name="ids">IDs of records to download.</param>
	/// <param name="schema">The schema of the table.</param>
	/// <param name="filesToRemove">List of files to remove after the data file is updated.</param>
	/// <param name="debugFlags">Settings to skip attachments.</param>
	/// <param name="progress">Backup progress reporter.</param>
	private static void ProcessBatches( REST.API apiClient, CsvWriter writer, string filesDir, string table, REST.Table.Column[] schema, int[] ids, List<string> filesToRemove, DebugFlags debugFlags, Progress progress )
	{
		// Position of the modification timestamp column
		int modIndex = FindModColumnIndex( schema );
		// Requests use the alias when one is set, while the file header uses the name.
		string[] columns = schema.Select( column => column.Alias ?? column.Name ).ToArray();

		// This array is reused for every row; slot 0 holds the id and every column slot is
		// overwritten, so nothing carries over between rows.
		object[] values = new object[ schema.Length + 1 ];
		// With 250 ids and a batch size of 100, batches start at 0, 100 and 200, and the last
		// holds 50. A swallowed batch error leaves those rows out of the file, so the next
		// incremental run requests them again.
		for( int i = 0; i < ids.Length; i += REST.API.MaxBatchSize )
		{
			try
			{
				// count records
				int batchSize = Math.Min( ids.Length - i, REST.API.MaxBatchSize );

				// Notify global progress
				if( progress != null )
					progress.OnRecordProgress?.Invoke( i, batchSize, ids.Length );

				// Request small batch
				foreach( Dictionary<string, object> record in apiClient.Retrieve( table, columns, ids.Skip( i ).Take( batchSize ), ProgressUtils.GetCancellationToken( progress ) ) )
				{
					bool attachmentWarning = false;

					// row id is always the first element
					int id = Convert.ToInt32( record[ "@row.id" ], CultureInfo.InvariantCulture );
					values[ 0 ] = id;

					// read and format columns
					for( int col = 0; col < schema.Length; col++ )
					{
						REST.Table.Column column = schema[ col ];
						object value = record[ columns[ col ] ];

						if( column.Type == REST.ColumnType.Attachment )
						{
							// An empty attachment cell queues every stored revision of this cell
							// for removal.
							if( value == null )
							{
								// Add this file for deletion
								AddAttachmentsToDelete( filesToRemove, filesDir, id, column.Id );
							}
							else
							{
								// Download attachments
								string fileName = BuildFileName( id, column.Id, (string)value );
								string fileFull = Path.Combine( filesDir, fileName );
								string fileRel = Path.Combine( "." , kFilesSubFolder, fileName );

								// The name carries the revision, so an unchanged attachment reuses
								// the local copy, while a new revision gets a new name and is
								// downloaded.
								if( ( debugFlags.HasFlag( DebugFlags.SkipFiles ) ) || File.Exists( fileFull ) )
								{
									// Skip files when debug flag is set or the file is already there
									ProgressUtils.Progress( progress, "Skipping {0}", fileName );
									value = fileRel;
								}
								else
								{
									// Downloading under a temporary name keeps an interrupted
									// transfer from passing the File.Exists check on a later run.
									string temp = Path.Combine( filesDir, "_temp_" + Path.GetRandomFileName() );
									try
									{
										// Download attachment
										ProgressUtils.Progress( progress, "Loading {0}", fileName );
										var response = apiClient.Attachment( table, columns[ col ], id, ProgressUtils.GetCancellationToken( progress ) );

										// Now add this file for deletion
										AddAttachmentsToDelete( filesToRemove, filesDir, id, column.Id );

										Directory.CreateDirectory( filesDir );
										using( FileStream ostream = File.Create( temp ) )
											response.Content.CopyToAsync( ostream ).Wait();
										// The local file time follows the server's Last-Modified
										// header.
										File.SetLastWriteTimeUtc( temp, response.Content.Headers.LastModified.Value.UtcDateTime );
										File.Move( temp, fileFull );
										// Add to column
										value = fileRel;
									}
									catch( Exception e )
									{
										// Delete incomplete downloads
										Utilities.DeleteFiles( temp, fileFull );

										// The row's modified timestamp is then written as
										// 2000-01-01, so the next incremental run sees a mismatch,
										// downloads the row again and retries this attachment.
										attachmentWarning = true;

										if( e is AggregateException ) e = e.InnerException;

										// for no access to a file, skip with a notice
										if( ProgressUtils.Error( progress, Progress.Stage.Attachment, fileName, e ) )
											throw new BackupException( e );
									}
								}
							}
						}
						else if( value != null )
						{
							// Date keeps only the calendar date, Time keeps the clock time without
							// the offset, and Timestamp is converted to local time.
							switch( column.Type )
							{
								case REST.ColumnType.Date:
									value = ( (DateTimeOffset)value ).Date;
									break;

								case REST.ColumnType.Time:
									value = ( (DateTimeOffset)value ).DateTime;
									break;

								case REST.ColumnType.Timestamp:
									value = ( (DateTimeOffset)value ).LocalDateTime;
									break;

								case REST.ColumnType.Duration:
									// Duration arrives in seconds, so 5400 becomes 01:30:00.
									value = TimeSpan.FromSeconds( Convert.ToInt64( value ) );
									break;
							}
						}
						// Column values start at index 1, after the id.
						values[ col + 1 ] = value;
					}

					// Set record modified timestamp to long in the past
					if( attachmentWarning && modIndex > 0 )
						values[ modIndex ] = new DateTime( 2000, 1, 1 );

					// Output row
					writer.WriteRecord( values );
				}
			}
			catch( BackupException ) { throw; }
			catch( Exception e )
			{
				if( e is AggregateException ) e = e.InnerException;

				if( ProgressUtils.Error( progress, Progress.Stage.Record, null, e ) )
					throw new BackupException( e );
			}
		}
	}

	/// <summary>
	/// Verify whether a backup is possible.
	/// </summary>
	/// <remarks>The method will raise an exception if the backup folder already contains another database file, or files are locked.</remarks>
	/// <param name="settings">Filled-in settings.</param>
	public static void VerifyBackupFolder( BackupSettings settings )
	{
		// Check the backup folder if it exists
		if( Directory.Exists( settings.Folder ) )
		{
			// Build backup filenames
			string backupFile = settings.GetDBId();

			// Verify backup is possible: check this is our file
			foreach( string file in Directory.GetFiles( settings.Folder, "*.talvofen", SearchOption.TopDirectoryOnly ) )
			{
				// Check if this backup is different (another database)
				if( !string.Equals( Path.GetFileNameWithoutExtension( file ), backupFile, StringComparison.OrdinalIgnoreCase ) )
					throw new InvalidOperationException( "The folder contains backup of another database" );

				// Check if file opens in exclusive mode
				try
				{
					// Opening fails with IOException while Process holds the map file with
					// FileShare.None.
					using( FileStream fs = new FileStream( file, FileMode.Open ) ) { }
				}
				catch( IOException )
				{
					throw new InvalidOperationException( "Another program backs up to this folder at the moment" );
				}
			}
		}
	}

	private static DateTimeOffset StripMilliseconds( DateTimeOffset time )
	{
		// This truncates rather than rounds and keeps the offset, so 10:15:30.999 becomes
		// 10:15:30.
		return new DateTimeOffset( time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Offset );
	}

	// Skips the first column (id)
	private static int FindModColumnIndex( REST.Table.Column[] schema )
	{
		// The +1 matches data rows, where column 0 is the id. With no DateModified column the
		// result is -1 + 1 = 0, which callers treat as absent.
		return Array.FindIndex( schema, column => column.Kind == REST.ColumnKind.DateModified ) + 1;
	}

	private static IEnumerable<REST.Table.Column> FilterSchema( IEnumerable<REST.Table.Column> schema )
	{
		return from column
			in schema
			where	column.Kind == ColumnKind.Updatable ||
					column.Kind == ColumnKind.Key ||
					column.Kind == ColumnKind.RecordOwner ||
					column.Kind == ColumnKind.DateCreated ||
					column.Kind == ColumnKind.CreatedBy ||
					column.Kind == ColumnKind.DateModified ||
					column.Kind == ColumnKind.LastModifiedBy
			select column;
	}

	private static IEnumerable<REST.Table.Column> FilterAttachments( IEnumerable<REST.Table.Column> schema )
	{
		return from column
			in schema
			where	column.Type == REST.ColumnType.Attachment
			select column;
	}

	/// <summary>
	/// Reads the schema cache, if one exists.
	/// </summary>
	/// <param name="schemaFile">Path of the old schema file.</param>
	/// <param name="table">The table mapping to fill with columns.</param>
	/// <returns>True if the columns were read.</returns>
	private static bool TryConvertOldSchema( string schemaFile, Mapping.Table table )
	{
		// The cache is UTF-16 tab-separated text, with names in row 1 and types in row 2. The last
		// entry of each row is not turned into a column. An unknown type or any read error returns
		// false and leaves the mapping unchanged.
		if( File.Exists( schemaFile ) )
		{
			try
			{
				using( CsvReader meta = new CsvReader( schemaFile, new CsvSettings()
				{
					Encoding = Encoding.Unicode,
					ColumnDelimiter = '\t',
					QuoteChar = '"',
					LineBreakForm = LineBreakForm.CRLF
				} ) )
				{
					if( meta.Read() )
					{
						string[] names = meta.GetRecord();
						if( meta.Read() )
						{
							string[] types = meta.GetRecord();
							if( names.Length == types.Length )
							{
								var colSets = new Mapping.Column[ names.Length - 1 ];
								for( int col = 0; col < colSets.Length; col++ )
								{
									// Extract column type from cache
									if( !Enum.TryParse<ColumnType>( types[ col ], out ColumnType type ) )
									{
										// Load legacy column map
										switch( types[ col ] )
										{
											case "Boolean": type = ColumnType.Checkbox; break;
											case "Number": type = ColumnType.Numeric; break;
											case "Url": type = ColumnType.URL; break;
											default: return false;
										}
									}
									colSets[ col ] = new Mapping.Column( names[ col ], type );
								}

								// Assign columns
								table.Columns = colSets;
								return true;
							}
						}
					}
				}
			}
			catch { } // ignore all file errors
		}

		return false;
	}

	private static bool CompareSchemaToMapping( REST.Table.Column[] schema, Mapping.Table table )
	{
		// Columns must match one to one by name, ignoring case, and by type. schema is reordered
		// to the mapping's order only after every column matches.
		if( table.Columns != null && schema.Length == table.Columns.Length )
		{
			// Verify column schema
			var orderedSchema = new REST.Table.Column[ schema.Length ];
			for( int i = 0; i < table.Columns.Length; i++ )
			{
				int index = Array.FindIndex( schema, column => ( string.Equals( column.Name, table.Columns[ i ].Database, StringComparison.OrdinalIgnoreCase ) ) );
				if( index < 0 || schema[ index ].Type != table.Columns[ i ].Type )
					return false;
				orderedSchema[ i ] = schema[ index ];
			}

			Array.Copy( orderedSchema, schema, schema.Length );

			return true;
		}

		return false;
	}

	private static void UpdateMappingFromSchema( Mapping.Table mapping, REST.Table.Column[] schema )
	{
		// The column list is replaced with the schema's, in the order the schema now has.
		mapping.Columns = new Mapping.Column[ schema.Length ];
		for( int i = 0; i < schema.Length; i++ )
			mapping.Columns[ i ] = new Mapping.Column( schema[ i ].Name, schema[ i ].Type );
	}

	/// <summary>
	/// Update table map with new data.
	/// </summary>
	/// <param name="mapStream">Stream with flushable write access.</param>
	/// <param name="mapping">New mapping.</param>
	private static void UpdateMapFile( Stream mapStream, IEnumerable<Mapping.Table> mapping )
	{
		// Reset stream: read operations could have been performed
		mapStream.Position = 0;

		// Write mappings
		StreamWriter swriter = new StreamWriter( mapStream, Encoding.UTF8 );
		// Position is reset first because Mapping.Read advanced it. The StreamWriter is flushed
		// but not disposed, because disposing it would close mapStream, which is still in use.
		Mapping.WriteComment( swriter, "Auto-generated by talvofen, do not modify!" );
		Mapping.Write( swriter, mapping );
		swriter.Flush();

		// Truncate stream
		mapStream.Flush();
		// This cuts off whatever remains of longer earlier content.
		mapStream.SetLength( mapStream.Position );
	}

	/// <summary>
	/// Format server-originated filenames into a friendlier form.
	/// </summary>
	/// <param name="id">Record's ID.</param>
	/// <param name="col">Column ID.</param>
	/// <param name="value">Server-returned filename, e.g. "Содержание урока.doc;44531;44a2f3a9b0cf4ef2adbc6ab66d2a8454".</param>
	/// <returns>Formatted filename, e.g. "r43c21-Содержание урока-R44531.doc"</returns>
	private static string BuildFileName( int id, int col, string value )
	{
		if( string.IsNullOrEmpty( value ) ) return value;

		// Parse revision and guid suffixes
		var revision = 1;
		// Suffixes are removed only when the last part is a GUID and the one before it is an
		// unsigned number. Otherwise the whole value is kept as the name.
		var guid = value.LastIndexOf( ';' );
		if( guid > 0 && Guid.TryParseExact( value.Substring( guid + 1 ), "D", out var _ ) )
		{
			// Drop guid
			var rev = value.LastIndexOf( ';', guid - 1 );
			// A failed int.TryParse sets revision to 0, hence the reset to 1.
			if( rev > 0 && int.TryParse( value.Substring( rev + 1, guid - rev - 1 ), NumberStyles.None, CultureInfo.InvariantCulture, out revision ) )
			{
				// Drop revision
				value = value.Substring( 0, rev );
			}
			else
				revision = 1;
		}

		string nam = Path.GetFileNameWithoutExtension( value );
		string ext = Path.GetExtension( value );

		// For example, id 43, column 21 and "Report.doc;5;<guid>" give "r43c21-Report-R5.doc".
		return string.Format( CultureInfo.InvariantCulture, "r{0}c{1}-{2}-R{3}{4}", id, col, nam, revision, ext );
	}

	private static void AddAttachmentsToDelete( List<string> filesToRemove, string fileDir, int rid, int col )
	{
		// Check if any attachments available for deletion
		if( Directory.Exists( fileDir ) )
		{
			// The dash after the column id keeps r43c2-* from matching files of column 21.
			var files = Directory.GetFiles( fileDir, string.Format( CultureInfo.InvariantCulture, "r{0}c{1}-*", rid, col ), SearchOption.TopDirectoryOnly );
			foreach( var file in files ) filesToRemove.Add( file );
		}
	}

}

}
