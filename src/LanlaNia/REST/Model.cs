using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LanlaNia.REST
{
    /// <summary>
    /// Data type of a table column; a name the client does not know reads as Unknown.
    /// </summary>
    [JsonConverter(typeof(SafeStringEnumConverter))]
    public enum ColumnType
    {
        Unknown = 0,
        Text,
        Numeric,
        Checkbox,
        Date,
        Time,
        Timestamp,
        Duration,
        URL,
        Attachment
    }

    /// <summary>
    /// Kind of a table column; kinds the client does not list (formula, lookup, ...) read as
    /// Unknown, so they are never taken for Updatable.
    /// </summary>
    [JsonConverter(typeof(SafeStringEnumConverter))]
    public enum ColumnKind
    {
        Unknown = 0,
        Updatable,
        Key,
        RecordOwner,
        DateCreated,
        CreatedBy,
        DateModified,
        LastModifiedBy
    }

    [Flags]
    [JsonConverter(typeof(SafeStringEnumConverter))]
    public enum DataOptions
    {
        None = 0
    }

    /// <summary>
    /// Table object contains a list of fields (columns) and identifiers
    /// It is applicable to results of API.Describe(database) and API.Describe(table) methods.
    /// </summary>
    public class Table
    {
        /// <summary>Numeric table identifier in the database</summary>
        public int Id;
        /// <summary>
        /// Table display name, usually singular (i.e. 'Customer')
        /// </summary>
        public string RecordName { get; set; }

        /// <summary>
        /// Table display name, usually plural (i.e. 'Customers')
        /// </summary>
        public string RecordsName { get; set; }

        /// <summary>
        /// Table alias name, That could be used instead of table names in method calls (used as /{table}/endpoint)
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// Name of table column that is flagged as a Key column. The Key column is best candidate to use for upsert methods
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Collection of Column tages defining table structure
        /// </summary>
        public IEnumerable<Column> Columns { get; set; }

        /// <summary>
        /// Column object describes a table column.
        /// </summary>
        public class Column
        {
            /// <summary>
            /// Numeric identifier of the column.
            /// </summary>
            public int Id { get; set; }

            /// <summary>
            /// Column's name.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Column's alias, mostly used in Retrieve and Create methods when referencing column
            /// </summary>
            public string Alias { get; set; }
            /// <summary>
            /// Type, Kind and DataOptions are deserialized from the describe response into the
            /// ColumnType, ColumnKind and DataOptions types.
            /// </summary>
            public ColumnType Type { get; set; }
            public ColumnKind Kind { get; set; }
            public DataOptions DataOptions { get; set; }
            public bool ReadOnly { get; set; }
            public bool HasDefault { get; set; }
        }
    }

    /// <summary>
    /// User object describes authenticated user
    /// This object is the result of API.User() method
    /// </summary>
    public class User
    {
        /// <summary>
        /// User identifier
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// User email
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// User''s first name as defined in Admin UI or API
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// User's last name as defined in Admin UI or API
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// User's access role ('Admin', 'Full Access', 'Read Only' etc) 
        /// </summary>
        public string Role { get; set; }

        /// <summary>
        /// User's culture code (en-US, de-DE etc)
        /// </summary>
        public string Culture { get; set; }

        /// <summary>
        /// User's time zone ID (i.e. ''America/New_York'')
        /// </summary>
        public string TimeZone { get; set; }

        /// <summary>
        /// User's administrative access role
        /// </summary>
        public AdministativeRole Admin { get; set; }

        /// <summary>
        /// Administrative access flags
        /// </summary>
        [Flags]
        public enum AdministativeRole
        {
            /// <summary>
            /// Flags values combine, e.g. CustomizeApplication | ManageData is 0x05. There is no
            /// 0x08 member, so that bit has no name here.
            /// </summary>
            NoAccess = 0,
            CustomizeApplication = 0x01,
            ManageUsers = 0x02,
            ManageData = 0x04,
            ManageSubscription = 0x10,
            ManageSetupPermissions = 0x20
        }
    }

    /// <summary>
    /// Database object describes user's database. 
    /// This object is the result of API.Describe(database) method
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Name of database, set by user
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Collection of tables in the database
        /// </summary>
        public IEnumerable<Table> Tables { get; set; }
    }
    public class Updated
    {
        [JsonProperty("@row.id")]
        public int Id { get; set; }

        /// <summary>
        /// Timestamp (including the time zone offset) of the date/time when the record last updated.
        /// </summary>
        public DateTimeOffset Modified { get; set; }
    }

    /// <summary>
    /// Per-record result of create, update or upsert. One status comes back for each submitted
    /// record, so a request can succeed overall while single records fail.
    /// </summary>
    public class UpsertStatus
    {
        /// <summary>
        /// Status of create, update or upsert operation.
        /// Status code equal or more than 200 and lower than 300 indicates success.
        /// Statuses 400-499 are client errors.
        /// Statuses 500-599 are server errors.
        /// Check Errors property if status is a 400 or higher to get failure details.
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Record identifier if operation wat successful
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Record identifier if upsert operation was successful.
        /// The value is either string or number depending upon data type of the key column
        /// </summary>
        public object Key { get; set; }

        /// <summary>
        /// Holds failure details; check it when Status is 400 or more.
        /// </summary>
        public IEnumerable<ErrorStatus> Errors { get; set; }
    }

    /// <summary>
    /// Error description returned by the server in a JSON body; used both for whole-request
    /// failures and per-record errors.
    /// </summary>
    public class ErrorStatus
    {
        public int Error { get; set; }
        public string Source { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
    }
    /// <summary>
    /// API method has failed and did not return data
    /// </summary>
    public class ApiException : Exception
    {
        /// <summary>
        /// The source, when present, is put before the text, e.g. "Qty: value is required".
        /// </summary>
        public override string Message => String.IsNullOrEmpty(Source) ? base.Message : (Source + ": " + base.Message);
        public int Error { get; private set; }

        public int Code { get; private set; }

        public ApiException(ErrorStatus error) : base(error.Message)
        {
            Error = error.Error;
            Code = error.Code;
            // Source is never null after construction, so the Message override only needs to test
            // for empty.
            Source = error.Source ?? "";
        }
    }
    /// <summary>
    /// Enum converter that never throws: unknown names or numbers, and unexpected token types, give
    /// the enum's default value instead of failing the whole response.
    /// </summary>
    public class SafeStringEnumConverter : StringEnumConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var underlyingType = Nullable.GetUnderlyingType(objectType);
            try
            {
                // JSON null becomes null only for a nullable enum; for a plain enum it falls
                // through to the default value.
                if (reader.TokenType == JsonToken.Null && underlyingType != null)
                {
                    return null;
                }
                if (reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.String)
                {
                    // Matching ignores case and accepts numbers as text, e.g. "text", "Text" and
                    // "1" can all parse.
                    return Enum.Parse(underlyingType ?? objectType, reader.Value.ToString(), true);
                }
            }
            catch (Exception)
            {
                // ignored
            }
            // For a nullable enum this creates the default of the underlying enum, not null, so a
            // bad value reads as the zero member.
            return Activator.CreateInstance(underlyingType ?? objectType);
        }
    }
}
