using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using LanlaNia.REST;

namespace LanlaNia.BackupRestore
{
	/// <summary>
	/// Identifies exceptions related to storing/uploading LanlaNia data.
	/// </summary>
	public class RestoreException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RestoreException"/> class
		/// for the specified exception.
		/// </summary>
		/// <param name="e">Inner exception that caused the creation of this instance.</param>
		public RestoreException(Exception e)
			: base(e.Message, e)
		{
		}
	}

	public static class Restore
	{
		/// <summary>
		/// Uploads (restores) the LanlaNia database using the specified parameters.
		/// </summary>
		/// <param name="settings">A set of parameters determining the behavior of this method.</param>
		public static void Process(RestoreSettings settings)
		{
			var progress = settings.Progress;

			try
			{
				var file = settings.File;
				if (!Path.IsPathRooted(file))
					file = Path.Combine(Directory.GetCurrentDirectory(), file);

				// A directory resolves to the map named after the database id inside it.
				if (Directory.Exists(file))
					file = Path.Combine(file, settings.GetDBId() + ".talvofen");

				var basePath = Path.GetDirectoryName(file);

				if (!File.Exists(file))
					throw new FileNotFoundException("Map \"" + file + "\" not found");

				ProgressUtils.Progress(progress, "Reading map \"{0}\"", file);
				IEnumerable<Mapping.Table> maps = Mapping.Read(file);

				// Listed tables are uploaded in the order given, not the map order; an unknown
				// name stops the run.
				if (settings.Tables != null && settings.Tables.Any())
				{
					var selectedTablemaps = new List<Mapping.Table>();
					foreach (var tableName in settings.Tables)
					{
						var tablemap = maps.FirstOrDefault(t => string.Equals(tableName, t.Database, StringComparison.OrdinalIgnoreCase))
						               ?? throw new SettingsErrorException("\"" + tableName + "\" not found in the map");
						selectedTablemaps.Add(tablemap);
					}
					maps = selectedTablemaps;
				}
				if (settings.ExcludeTables != null && settings.ExcludeTables.Any())
				{
					var excTableList = new List<Mapping.Table>(maps);
					// Exclusion runs after inclusion, so a name must survive the include list or
					// it is reported as not found.
					foreach (var tableName in settings.ExcludeTables)
					{
						var found = false;
						for (var i = 0; i < excTableList.Count; i++)
						{
							if (string.Equals(tableName, excTableList[i].Database, StringComparison.OrdinalIgnoreCase))
							{
								found = true;
								excTableList.RemoveAt(i);
								break;
							}
						}
						if (!found)
							throw new SettingsErrorException("\"" + tableName + "\" not found in the map");
					}
					maps = excTableList;
				}

				using (var api = settings.CreateClient())
				{
					ProgressUtils.Progress(progress, "Connecting to {0}", api.Client.BaseAddress);
					// Checked once up front so a user lacking the right fails before any table is
					// read.
					if ((api.User(ProgressUtils.GetCancellationToken(progress)).Admin & User.AdministativeRole.ManageData) == 0)
						throw new InvalidOperationException("The user has no Manage Data setup privilege");

					Process(api, basePath, maps, settings.CsvSettings, settings.UploadBatchSize, progress);
				}
			}
			catch (RestoreException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Unwraps one level so the message shown is the real cause.
				if (ex is AggregateException)
					ex = ex.InnerException;
				// The run ends with an exception only when the progress handler asks for it;
				// otherwise the error is swallowed.
				if (ProgressUtils.Error(progress, Progress.Stage.Application, null, ex))
					throw new RestoreException(ex);
			}
		}

		/// <summary>
		/// Uploads (restores) a list of tables.
		/// </summary>
		/// <param name="api">The connection parameters.</param>
		/// <param name="tableMaps">A list of tables to upload.</param>
		/// <param name="csvSettings">Communication parameters for underlying <see cref="CsvReader"/> instances.</param>
		/// <param name="basePath">An optional path to the CSV files to override the default locations specified in the
		/// map. Set to <see langword="null"/> to use the default locations.</param>
		/// <param name="progress">An optional progress monitoring information.</param>
		/// <param name="uploadBatchSize">The maximum number of bytes to send to the server with a single request.</param>
		/// <returns><see langword="true"/> if no errors were detected and no rows skipped; <see langword="false"/> if one
		/// or more rows failed to upload and were written to the corresponding *.errors.csv files. The method might still
		/// throw an exception to request an immediate termination of the execution.</returns>
		public static bool Process(API api, string basePath, IEnumerable<Mapping.Table> tableMaps,
			CsvSettings csvSettings, int uploadBatchSize, Progress progress = null)
		{
			int index = 0, count = tableMaps.Count();
			var rowErrorsDetected = false;

			foreach (var tableMap in tableMaps)
			{
				ProgressUtils.TableProgress(progress, index++, count, tableMap.Database);
				if (!ProcessTable(api, basePath, tableMap, csvSettings, uploadBatchSize, progress))
					rowErrorsDetected = true;
			}

			return !rowErrorsDetected;
		}

		/// <summary>
		/// Uploads (restores) a table.
		/// </summary>
		/// <param name="api">The connection parameters.</param>
		/// <param name="tableMap">The table to upload.</param>
		/// <param name="csvSettings">Communication parameters for underlying <see cref="CsvReader"/> instances.</param>
		/// <param name="basePath">An optional path to the CSV files to override the default locations specified in the
		/// map. Set to <see langword="null"/> to use the default locations.</param>
		/// <param name="progress">An optional progress monitoring information.</param>
		/// <param name="uploadBatchSize">The maximum number of bytes to send to the server with a single request.</param>
		/// <returns><see langword="true"/> if no errors were detected and no rows skipped; <see langword="false"/> if one
		/// or more rows failed to upload and were written to the corresponding *.errors.csv files. The method might still
		/// throw an exception to request an immediate termination of the execution.</returns>
		public static bool ProcessTable(API api, string basePath, Mapping.Table tableMap, CsvSettings csvSettings,
			int uploadBatchSize, Progress progress = null)
		{
			var file = tableMap.File;
			if (!Path.IsPathRooted(file))
				file = Path.Combine(basePath, file);

			return ProcessTable(api, file, tableMap.Database, tableMap.Columns, csvSettings, uploadBatchSize, progress);
		}

		/// <summary>
		/// Uploads (restores) a table.
		/// </summary>
		/// <param name="api">The connection parameters.</param>
		/// <param name="dataFile">The path to the CSV data file.</param>
		/// <param name="table">The target table in the LanlaNia database.</param>
		/// <param name="columnMap">Column mapping between the CSV file and the LanlaNia database.</param>
		/// <param name="csvSettings">Communication parameters for underlying <see cref="CsvReader"/> instances.</param>
		/// <param name="progress">An optional progress monitoring information.</param>
		/// <param name="uploadBatchSize">The maximum number of bytes to send to the server with a single request.</param>
		/// <returns><see langword="true"/> if no errors were detected and no rows skipped; <see langword="false"/> if one
		/// or more rows failed to upload and were written to the corresponding *.errors.csv files. The method might still
		/// throw an exception to request an immediate termination of the execution.</returns>
		public static bool ProcessTable(API api, string dataFile, string table, IEnumerable<Mapping.Column> columnMap,
			CsvSettings csvSettings, int uploadBatchSize, Progress progress = null)
		{
			var rowErrorsDetected = false;
			var dataPath = Path.GetDirectoryName(dataFile);
			var logFilename = Path.ChangeExtension(dataFile, ".errors.csv");

			/// Uploads the <paramref name="dataBuffer"/> containing one or more records as a batch.
			bool UpsertPendingRecords(StringBuilder dataBuffer, List<AttachmentFileInfo> fileBuffer,
				List<Tuple<int, string[]>> csvBuffer, CsvWriter errorWriter)
			{
				var hasErrors = false;
				if (dataBuffer.Length > 0)
				{
					try
					{
						using (var content = new MultipartContent("related"))
						{
							content.Add(new StringContent("[" + dataBuffer + "]", Encoding.UTF8, "application/json"));
							foreach (var bi in fileBuffer)
								content.Add(bi.CreateContent());

							var responses = api.Upsert(table, (HttpContent)content, false, ProgressUtils.GetCancellationToken(progress));
							int row = 0;
							foreach (var response in responses)
							{
								var error = response.Errors?.FirstOrDefault();
								if (error != null)
									hasErrors = ReportBadRow(errorWriter, csvBuffer[row].Item1, csvBuffer[row].Item2, new ApiException(error), progress);
								++row;
							}
						}
					}
					catch (RestoreException)
					{
						// Rethrown so a request to end the run is not turned into per-row errors.
						throw;
					}
					catch (Exception ex)
					{
						// Any failure of the whole request, other than one that ends the run,
						// marks every row of the batch as bad.
						foreach (var csv in csvBuffer)
							hasErrors = ReportBadRow(errorWriter, csv.Item1, csv.Item2, ex, progress);
					}
				}

				return hasErrors;
			}

			try
			{
				if (!File.Exists(dataFile))
					throw new FileNotFoundException("File \"" + dataFile + "\" does not exist");

				using (var reader = new CsvReader(dataFile, csvSettings))
				{
					if (reader.Read())
					{
						var csvHeaders = reader.GetRecord();
						var schema = api.Describe(table, ProgressUtils.GetCancellationToken(progress));

						ReplaceStarMapping(ref columnMap, csvHeaders, schema);

						var columnIndex = VerifyAndBuildColumnIndex(columnMap, csvHeaders, schema);

						using (var errors = new CsvWriter(logFilename, null, null))
						{
							errors.WriteRecord(csvHeaders);
							var uploadBuffer = new StringBuilder();
							var fileBuffer = new List<AttachmentFileInfo>();
							var csvBuffer = new List<Tuple<int, string[]>>();

							/// Uploaded records count.
							int totalRecords = 0;
							/// Number of records in the current batch.
							int batchRecords = 0;
							/// Estimated size of the current batch, in bytes.
							long batchSize = 0;

							// Row numbers are 1-based and row 1 is the header, so they match the
							// line shown in a spreadsheet.
							int row = 2; // First data row in the CSV file
							while (reader.Read())
							{
								var csvData = reader.GetRecord();
								long fileSize = 0;
								string errorMessage = null;
								var rowData = new Dictionary<string, object>();
								var csvFiles = new List<AttachmentFileInfo>();

								// Extra CSV fields beyond the header are ignored; short rows leave
								// their later columns out of the record.
								for (int c = 0, cc = Math.Min(columnIndex.Length, csvData.Length); c < cc; c++)
								{
									var column = columnIndex[c];

									if (column != null)
									{
										var data = csvData[c];

										// Empty fields are sent as explicit nulls rather than
										// omitted.
										if (string.IsNullOrEmpty(data))
											rowData.Add(column.Database, null);
										else
										{
											object columnData;
											if (column.Type != ColumnType.Attachment)
											{
												if (TryGetData(column.Type, data, out columnData))
													rowData.Add(column.Database, columnData);
												else
												{
													errorMessage = String.Format("\"{0}\": failed to convert \"{1}\" to {2}", column.File, data,
														column.Type);
													// The first bad field ends the scan of the row; only
													// that message is reported.
													break;
												}
											}
											else // Column type is LanlaNia.REST.ColumnType.Attachment
											{
												// .NET Framework does not parse file URIs. "file://" has no special significance in this case.
												if (data.StartsWith("file://"))
													data = data.Substring(7);

												// If data is a relative path, assume it's relative to the data directory, rather than the process current
												// directory.
												if (!Path.IsPathRooted(data))
													data = Path.Combine(dataPath, data);

												var fileInfo = new FileInfo(data);
												if (fileInfo.Exists)
												{
													var att = AttachmentFileInfo.Create(fileInfo, api, progress);
													// The value refers to the multipart part by its
													// Content-ID, which Create makes unique per
													// attachment.
													rowData.Add(column.Database, "cid:" + att.CID);
													csvFiles.Add(att);
													fileSize += att.Length;
												}
												else
												{
													errorMessage = String.Format("\"{0}\": file \"{1}\" does not exist", column.File, fileInfo.FullName);
													break;
												}
											}
										}
									}
								}

								// Analyze row data
								if (errorMessage != null)
									rowErrorsDetected |= ReportBadRow(errors, row, csvData, new InvalidDataException(errorMessage), progress);
								else
								{
									var record = JsonConvert.SerializeObject(rowData);
									// Size estimate is the JSON length in characters plus
									// attachment lengths; files already on the server count as 256
									// each. Example: a 300-character record with a 10000-byte new
									// file estimates 10300.
									var requestSize = record.Length + fileSize;
									// An oversized row can never fit in any batch, so it goes to
									// the error file instead of being sent alone.
									if (requestSize > uploadBatchSize)
									{
										errorMessage = String.Format("Row size {0} exceeds maximum of {1} bytes", requestSize, uploadBatchSize);
										rowErrorsDetected |= ReportBadRow(errors, row, csvData, new InvalidDataException(errorMessage), progress);
									}
									else
									{
										// A batch is flushed before adding this row once it holds
										// 500 records or this row would push it past the byte
										// limit, so a batch never exceeds either bound. Rows that
										// alone exceed the limit were already rejected above.
										if (batchRecords >= API.MaxBatchSize || (batchSize + requestSize) > uploadBatchSize)
										{
											ProgressUtils.RecordProgress(progress, totalRecords, batchRecords, 0);
											rowErrorsDetected |= UpsertPendingRecords(uploadBuffer, fileBuffer, csvBuffer, errors);
											uploadBuffer.Clear();
											fileBuffer.Clear();
											csvBuffer.Clear();
											totalRecords += batchRecords;
											batchRecords = 0;
											batchSize = 0;
										}

										if (uploadBuffer.Length != 0)
											uploadBuffer.AppendLine(",");
										uploadBuffer.Append(record);
										fileBuffer.AddRange(csvFiles);
										csvBuffer.Add(Tuple.Create(row, csvData));
										++batchRecords;
										batchSize += requestSize;
									}
								}

								++row;
							}

							// Upload the remainder
							ProgressUtils.RecordProgress(progress, totalRecords, batchRecords, 0);
							// Runs even when nothing is buffered; UpsertPendingRecords returns
							// false for an empty buffer.
							rowErrorsDetected |= UpsertPendingRecords(uploadBuffer, fileBuffer, csvBuffer, errors);
						}

						if (rowErrorsDetected)
							ProgressUtils.Warning(progress, "\"{0}\": errors were written to \"{1}\"", table,
								Path.GetFileName(logFilename));
						else
							Utilities.DeleteFiles(logFilename);
					}
				}
			}
			catch (RestoreException)
			{
				throw;
			}
			catch (Exception ex)
			{
				if (ex is AggregateException)
					ex = ex.InnerException;
				if (ProgressUtils.Error(progress, Progress.Stage.Table, table, ex))
					throw new RestoreException(ex);
			}

			return !rowErrorsDetected;
		}

		/// <summary>
		/// Writes the specified data record and error description to the CSV file.
		/// </summary>
		/// <param name="errorWriter">The local CSV file containing failed records.</param>
		/// <param name="row">Row number in the CSV file.</param>
		/// <param name="rowData">Row data in the CSV file.</param>
		/// <param name="e">The exception that describes the reason of the failure.</param>
		/// <param name="progress">An optional progress monitoring information.</param>
		/// <returns>Always returns <see langword="true"/>.</returns>
		static bool ReportBadRow(CsvWriter errorWriter, int row, string[] rowData, Exception e, Progress progress)
		{
			if (e is AggregateException)
				e = e.InnerException;
			// The progress handler decides whether one bad row ends the whole run; if it does,
			// nothing is written for that row.
			if (ProgressUtils.Error(progress, Progress.Stage.Record, "Row #" + row, e))
				throw new RestoreException(e);

			foreach (var v in rowData)
				errorWriter.Write(v);
			// The reason goes in an extra last column after the original fields, beyond the copied
			// header.
			errorWriter.Write(e.Message);
			errorWriter.EndRecord();

			return true;
		}

		/// <summary>
		/// Converts the column information from string format to the specified target type.
		/// </summary>
		/// <param name="type">The <see cref="Table.Column"/> type of the converted data.</param>
		/// <param name="data">The data in its original format.</param>
		/// <param name="result">The converted data.</param>
		/// <returns><see langword="true"/> if the conversion succeeded; otherwise, <see langword="false"/>.</returns>
		static bool TryGetData(ColumnType type, string data, out object result)
		{
			result = null;

			if (string.IsNullOrEmpty(data))
				return true;

			switch (type)
			{
				case ColumnType.Checkbox:
					switch (data.ToUpperInvariant())
					{
						case "1":
						case "Y":
						case "YES":
						case "TRUE":
							result = true;
							return true;
						case "0":
						case "N":
						case "NO":
						case "FALSE":
							result = false;
							return true;
					}
					break;

				case ColumnType.Date:
					if (DateTimeOffset.TryParse(data, out var timestamp))
					{
						// Only the local date part is kept; the parsed offset is dropped.
						result = timestamp.DateTime.Date;
						return true;
					}
					break;

				case ColumnType.Time:
					if (DateTimeOffset.TryParse(data, out timestamp))
					{
						result = timestamp.DateTime.TimeOfDay;
						return true;
					}
					break;

				case ColumnType.Timestamp:
					if (DateTimeOffset.TryParse(data, out timestamp))
					{
						result = timestamp;
						return true;
					}
					break;

				case ColumnType.Duration:
					if (TimeSpan.TryParse(data, out var duration))
					{
						result = duration;
						return true;
					}
					break;

				case ColumnType.Numeric:
					if (decimal.TryParse(data, out var number))
					{
						result = number;
						return true;
					}
					break;

				// Any type not listed, including Unknown, is passed through as text.
				default:
					result = data;
					return true;
			}
			return false;
		}

		static void ReplaceStarMapping(ref IEnumerable<Mapping.Column> columnMap, string[] csvColumns, Table schema)
		{
			/// Copies all columns from the CSV file.
			Mapping.Column starMapping = columnMap.FirstOrDefault();
			// The star rule applies only as the first mapping; later entries then override, add
			// or, with an empty database name, remove columns.
			if (starMapping != null && starMapping.File == "*" && starMapping.Database == "*")
			{
				var expandedMappings = new List<Mapping.Column>();

				foreach (string csvName in csvColumns)
					foreach (Table.Column tableColumn in schema.Columns)
						if (tableColumn.Name == csvName && !tableColumn.ReadOnly &&
						    (tableColumn.Kind == ColumnKind.Updatable || tableColumn.Kind == ColumnKind.Key || tableColumn.Kind == ColumnKind.RecordOwner))
							expandedMappings.Add(new Mapping.Column(csvName, tableColumn.Name, ColumnType.Unknown));

				foreach (Mapping.Column mapping in columnMap.Skip(1))
				{
					// Matching is by file column name and exact case.
					int existing = expandedMappings.FindIndex(x => x.File == mapping.File);
					if (existing < 0)
						expandedMappings.Add(mapping);
					else if (String.IsNullOrEmpty(mapping.Database))
						expandedMappings.RemoveAt(existing);
					else
						expandedMappings[existing] = mapping;
				}

				columnMap = expandedMappings;
			}
		}

		static Mapping.Column[] VerifyAndBuildColumnIndex(IEnumerable<Mapping.Column> columnMap,
			string[] csvColumns, Table schema)
		{
			// A leading "id" or "@row.id" column is skipped when matching the mapping
			var hasIdColumn = csvColumns.Length != 0 && (csvColumns[0] == "id" || csvColumns[0] == "@row.id");
			var index = new Mapping.Column[csvColumns.Length];

			foreach (var colDef in columnMap)
			{
				// When the file starts with an id column, the search starts at 1 so a mapping
				// named "id" cannot bind to it.
				int c = Array.IndexOf(csvColumns, colDef.File, hasIdColumn ? 1 : 0);
				if (c < 0)
					throw new ArgumentException("Column \"" + colDef.File + "\" is not found in the file");
				index[c] = colDef;

				var schemaColumn = schema.Columns.FirstOrDefault(sc =>
					String.Equals(sc.Name, colDef.Database, StringComparison.OrdinalIgnoreCase));

				if (schemaColumn == null)
					throw new ArgumentException("Column \"" + colDef.Database + "\" is not found in the database");

				if (schemaColumn.ReadOnly)
				{
					// With an id column, read only creation and modification columns are ignored rather than rejected
					if (!hasIdColumn || (schemaColumn.Kind != ColumnKind.DateCreated && schemaColumn.Kind != ColumnKind.CreatedBy &&
					                     schemaColumn.Kind != ColumnKind.DateModified && schemaColumn.Kind != ColumnKind.LastModifiedBy))
						throw new ArgumentException("Column \"" + colDef.Database + "\" is not updateable");

					// Ignored read-only columns stay unmapped and their data is dropped.
					index[c] = null;
				}

				// The schema type overrides whatever type the mapping carried, including Unknown
				// from star expansion.
				colDef.Type = schemaColumn.Type;
			}

			return index;
		}

		/// <summary>
		/// General information about an uploaded attachment.
		/// </summary>
		private class AttachmentFileInfo
		{
			/// <summary>
			/// Creates an upload instruction for a file.
			/// </summary>
			/// <param name="info">The file name and path.</param>
			/// <param name="api"></param>
			/// <param name="progress"></param>
			/// <returns>A description of the requested file upload.</returns>
			public static AttachmentFileInfo Create(FileInfo info, API api, Progress progress)
			{
				var attachment = new AttachmentFileInfo()
				{
					Path = info.FullName,
					CID = Guid.NewGuid().ToString("N") + "@cid.example"
				};

				// Strips a prefix and suffix of the form "r<n>c<n>-" and "-R<n>" from the file
				// name, keeping the inner name and the extension.
				var match = Regex.Match(System.IO.Path.GetFileNameWithoutExtension(info.Name), @"^r\d+c\d+-(.*)-R\d+$",
					RegexOptions.IgnoreCase);
				attachment.Name = match.Success ? match.Groups[1].Value + info.Extension : info.Name;

				attachment.Length = info.Length;
				// A failed hash or lookup is not fatal; the file is simply uploaded with its
				// content.
				try
				{
					string hash;
					using (var content = info.OpenRead())
						hash = ComputeHash(content);

					if (api.HasFile(hash, ProgressUtils.GetCancellationToken(progress)))
					{
						attachment.Hash = hash;
						// Only the hash header is sent, so the estimate no longer uses the file
						// size.
						attachment.Length = 256; // Rough long overestimate
					}
				}
				catch (IOException) { }
				catch (ApiException) { }

				return attachment;
			}

			/// <summary>
			/// Builds a version 4 UUID from the content hash. The upper nibble of byte 10 holds the group that most closely
			/// matches the length of the content.
			/// </summary>
			/// <param name="content">Attachment content.</param>
			/// <returns>The UUID.</returns>
			static string ComputeHash(Stream content)
			{
				var length = content.Length;
				byte[] hash;
				using (var sha256 = SHA256.Create())
					hash = sha256.ComputeHash(content);

				// Content length group
				int lengthGroup;
				// The thresholds must match how the server builds the same hash, or HasFile
				// lookups will miss.
				if (length <= 7168) // Quarter 1 of group 0
					lengthGroup = 0;
				else if (length <= 15360) // Quarter 2 of group 0
					lengthGroup = 1;
				else if (length <= 23552) // Quarter 3 of group 0
					lengthGroup = 2;
				else if (length <= 32768) // Quarter 4 of group 0
					lengthGroup = 3;
				else if (length <= 43008) // Quarter 1 of group 1
					lengthGroup = 4;
				else if (length <= 58368) // Quarter 2 of group 1
					lengthGroup = 5;
				else if (length <= 78848) // Quarter 3 of group 1
					lengthGroup = 6;
				else if (length <= 98304) // Quarter 4 of group 1
					lengthGroup = 7;
				else if (length <= 113664) // Quarter 1 of group 2
					lengthGroup = 8;
				else if (length <= 147456) // Quarter 2 of group 2
					lengthGroup = 9;
				else if (length <= 205824) // Quarter 3 of group 2
					lengthGroup = 10;
				else if (length <= 303104) // Quarter 4 of group 2
					lengthGroup = 11;
				else if (length <= 444416) // Quarter 1 of group 3
					lengthGroup = 12;
				else if (length <= 782336) // Quarter 2 of group 3
					lengthGroup = 13;
				else if (length <= 1740800) // Quarter 3 of group 3
					lengthGroup = 14;
				else // Quarter 4 of group 3
					lengthGroup = 15;

				// Guid's byte constructor reads the first three groups little-endian, so these
				// bytes are swapped to keep the hash order in the text form.
				var guid = new Guid(new[]
					{
						hash[3], hash[2], hash[1], hash[0], hash[5], hash[4], hash[7],
						(byte) ((hash[6] & 0x0F) | 0x40), // Version
						(byte) ((hash[8] & 0x3F) | 0x80), // Variant
						hash[9],
						(byte) ((hash[10] & 0x0F) | (lengthGroup << 4)), // Length group
						hash[11], hash[12], hash[13], hash[14], hash[15]
					});

				return guid.ToString("D");
			}

			private AttachmentFileInfo() { }

			public string Name { get; private set; }
			public string Path { get; private set; }
			public string CID { get; private set; }
			public string Hash { get; private set; }
			public long Length { get; private set; }

			/// <summary>
			/// Creates requested file content. If the file is stored on the server, it will be without content, just a <c>X-Filehash</c>
			/// header.
			/// </summary>
			/// <returns>HTTP content for MIME multipart.</returns>
			public HttpContent CreateContent()
			{
				HttpContent content;

				if (Hash != null)
				{
					// An empty body with X-Filehash asks the server to reuse the file it already
					// holds.
					content = new ByteArrayContent(new byte[0]);
					content.Headers.Add("X-Filehash", Hash);
				}
				else
					content = new StreamContent(File.OpenRead(Path));

				content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
				{
					FileNameStar = Name
				};
				content.Headers.ContentType = new MediaTypeHeaderValue(Utilities.GetMimeType(Name));
				content.Headers.Add("Content-ID", "<" + CID + ">");

				return content;
			}
		}
	}
}
