// STAND-IN: a small replacement for the hosted database service's REST web API, which can't be had
// here. It is not the service: it keeps the databases of one data file in memory for its run and
// answers the calls that src/LanlaNia/REST/API.cs makes, under /secure/api/v2/<dbid>/.
// Start: dotnet run --project stubs/LanlaNiaServer -- --urls http://127.0.0.1:5080 stubs/LanlaNiaServer/sample.json
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace LanlaNiaServer;

public static class Server
{
    public static void Main(string[] args)
    {
        var dataFile = args.FirstOrDefault(File.Exists);
        if (dataFile == null)
        {
            Console.Error.WriteLine("usage: LanlaNiaServer --urls http://127.0.0.1:5080 <data.json>");
            Environment.Exit(2);
        }
        var app = Start(args, dataFile);
        Console.WriteLine("Serving " + dataFile + " on " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
    }

    /// <summary>
    /// Loads the data file and starts listening on the --urls given in args (a port of 0 takes a
    /// free one; app.Urls then tells which).
    /// </summary>
    public static WebApplication Start(string[] args, string dataFile)
    {
        var store = new Store(JsonNode.Parse(File.ReadAllText(dataFile)).AsObject());
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Map("/secure/api/v2/{db}/{**path}", store.Handle);
        app.Start();
        return app;
    }
}

/// <summary>A refusal: answered as a JSON error, for the whole request or for one record.</summary>
class Refused(int status, string source, string message) : Exception(message)
{
    public int Status => status;
    public object Body => new { error = status, source, code = status, message = Message };
}

class Column
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Alias { get; set; }
    public string Type { get; set; }
    public string Kind { get; set; }
    public bool ReadOnly { get; set; }
}

class Attachment
{
    public string Name;
    public int Revision;
    public Guid Guid = Guid.NewGuid();
    public byte[] Bytes;
    public DateTimeOffset Modified;
    string hash;
    public string Hash => hash ??= Store.FileHash(Bytes);
    public override string ToString() => Name + ";" + Revision + ";" + Guid.ToString("D");
}

class Record
{
    public int Id;
    public DateTimeOffset Created, Modified;
    public Dictionary<string, object> Values = new(StringComparer.OrdinalIgnoreCase);
}

class Table
{
    public JsonObject Describe;
    public string Key;
    public List<Column> Columns;
    public List<Record> Records = new();
    public int NextId = 1;

    public Column Find(string name) => Columns.FirstOrDefault(c =>
        string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Alias, name, StringComparison.OrdinalIgnoreCase));
}

class Store
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly JsonArray users;
    readonly Dictionary<string, (string Name, List<Table> Tables)> databases = new();

    public Store(JsonObject data)
    {
        users = data["users"].AsArray();
        foreach (var (id, db) in data["databases"].AsObject())
        {
            var tables = new List<Table>();
            foreach (var node in db["tables"].AsArray())
            {
                var describe = node.DeepClone().AsObject();
                describe.Remove("records");
                var table = new Table
                {
                    Describe = describe,
                    Key = (string)describe["key"],
                    Columns = describe["columns"].Deserialize<List<Column>>(Json)
                };
                foreach (var seed in node["records"]?.AsArray() ?? [])
                {
                    var record = new Record
                    {
                        Id = (int)seed["id"],
                        Created = DateTimeOffset.Parse((string)seed["created"], CultureInfo.InvariantCulture),
                        Modified = DateTimeOffset.Parse((string)seed["modified"], CultureInfo.InvariantCulture)
                    };
                    foreach (var (name, value) in seed["values"].AsObject())
                    {
                        var column = table.Find(name);
                        record.Values[column.Name] = Convert(null, column, value, null, record.Modified);
                    }
                    table.Records.Add(record);
                    table.NextId = Math.Max(table.NextId, record.Id + 1);
                }
                tables.Add(table);
            }
            databases[id] = ((string)db["name"], tables);
        }
    }

    public async Task Handle(HttpContext context)
    {
        var request = context.Request;
        var segments = request.Path.Value.Split('/').Skip(5).Select(Uri.UnescapeDataString).ToArray();
        object result;
        try
        {
            // The body is read first so the store is locked only while it is used.
            (JsonArray Records, Dictionary<string, (string Name, byte[] Bytes, string Hash)> Parts) body = default;
            if (HttpMethods.IsPost(request.Method)) body = await ReadBody(request);
            lock (this) result = Answer(context, segments, body.Records, body.Parts);
        }
        catch (Refused e)
        {
            context.Response.StatusCode = e.Status;
            result = e.Body;
        }
        if (result is Attachment file)
        {
            context.Response.ContentType = "application/octet-stream";
            context.Response.Headers.LastModified = file.Modified.ToString("R");
            await context.Response.Body.WriteAsync(file.Bytes);
        }
        else
            await context.Response.WriteAsJsonAsync(result, Json);
    }

    object Answer(HttpContext context, string[] path, JsonArray records, Dictionary<string, (string Name, byte[] Bytes, string Hash)> parts)
    {
        if (!databases.TryGetValue((string)context.GetRouteValue("db"), out var db))
            throw new Refused(404, null, "Database not found");
        var user = SignIn(context.Request.Headers.Authorization.ToString());
        var query = context.Request.Query;
        var isGet = HttpMethods.IsGet(context.Request.Method);

        if (path.Length == 1 && isGet)
        {
            switch (path[0])
            {
                case "user.json":
                    var answer = user.DeepClone().AsObject();
                    answer.Remove("password");
                    answer.Remove("token");
                    return answer;
                case "describe.json":
                    return new { name = db.Name, tables = db.Tables.Select(t => t.Describe) };
                case "filehash.json":
                    return StoredFiles(db.Tables).Any(a => a.Hash == query["hash"]);
            }
        }
        var table = path.Length >= 2 ? db.Tables.FirstOrDefault(t =>
                        string.Equals((string)t.Describe["recordName"], path[0], StringComparison.OrdinalIgnoreCase) ||
                        string.Equals((string)t.Describe["alias"], path[0], StringComparison.OrdinalIgnoreCase))
                    ?? throw new Refused(404, path[0], "Table not found") : null;

        switch (path.Length == 2 ? path[1] : path.Length == 3 ? path[2] : null)
        {
            case "describe.json" when isGet:
                return table.Describe;

            case "updated.json" when isGet:
                var from = query.ContainsKey("from") ? DateTimeOffset.Parse(query["from"], CultureInfo.InvariantCulture) : DateTimeOffset.MinValue;
                var to = query.ContainsKey("to") ? DateTimeOffset.Parse(query["to"], CultureInfo.InvariantCulture) : DateTimeOffset.MaxValue;
                return table.Records.Where(r => r.Modified >= from && r.Modified <= to)
                    .Select(r => new Dictionary<string, object> { ["@row.id"] = r.Id, ["modified"] = r.Modified });

            case "retrieve.json" when isGet:
                var columns = query["column"].Select(name => (name, column: table.Find(name) ?? throw new Refused(404, name, "Column not found"))).ToArray();
                var ids = query["id"].Select(id => int.Parse(id, CultureInfo.InvariantCulture)).ToHashSet();
                return table.Records.Where(r => ids.Contains(r.Id)).Select(r =>
                {
                    var row = new Dictionary<string, object> { ["@row.id"] = r.Id };
                    foreach (var (name, column) in columns)
                    {
                        var value = r.Values.GetValueOrDefault(column.Name);
                        row[name] = column.Kind == "DateCreated" ? r.Created : column.Kind == "DateModified" ? r.Modified
                            : value is Attachment a ? a.ToString() : value;
                    }
                    return row;
                }).ToList();

            case "attachment" when isGet:
                var attachmentColumn = table.Find(path[1]) ?? throw new Refused(404, path[1], "Column not found");
                var owner = table.Records.FirstOrDefault(r => r.Id.ToString(CultureInfo.InvariantCulture) == query["id"]);
                return owner?.Values.GetValueOrDefault(attachmentColumn.Name) as Attachment ?? throw new Refused(404, path[1], "File not found");

            case "create.json" or "update.json" or "upsert.json" when path.Length == 2 && records != null:
                return Write(db.Tables, table, path[1].Substring(0, path[1].Length - 5), records, parts);
        }
        throw new Refused(404, null, "Unknown method");
    }

    JsonObject SignIn(string authorization)
    {
        var space = authorization.IndexOf(' ');
        var scheme = space < 0 ? "" : authorization.Substring(0, space);
        var credentials = space < 0 ? "" : authorization.Substring(space + 1);
        JsonObject user = null;
        if (scheme == "Bearer")
            user = users.FirstOrDefault(u => (string)u["token"] == credentials)?.AsObject();
        else if (scheme == "Basic")
        {
            var pair = Encoding.UTF8.GetString(System.Convert.FromBase64String(credentials)).Split(':', 2);
            user = users.FirstOrDefault(u => string.Equals((string)u["email"], pair[0], StringComparison.OrdinalIgnoreCase)
                                             && pair.Length == 2 && (string)u["password"] == pair[1])?.AsObject();
        }
        return user ?? throw new Refused(401, null, "Invalid email, password or token");
    }

    static async Task<(JsonArray, Dictionary<string, (string Name, byte[] Bytes, string Hash)>)> ReadBody(HttpRequest request)
    {
        var parts = new Dictionary<string, (string Name, byte[] Bytes, string Hash)>();
        if (!request.ContentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            return ((await JsonNode.ParseAsync(request.Body)).AsArray(), parts);

        // multipart/related: the records first, then one part a file, named by its Content-ID.
        var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
        var reader = new MultipartReader(boundary, request.Body);
        JsonArray records = null;
        for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
        {
            var bytes = new MemoryStream();
            await section.Body.CopyToAsync(bytes);
            if (records == null)
            {
                records = JsonNode.Parse(bytes.ToArray()).AsArray();
                continue;
            }
            var disposition = ContentDispositionHeaderValue.Parse(section.ContentDisposition);
            var name = HeaderUtilities.RemoveQuotes(disposition.FileNameStar.HasValue ? disposition.FileNameStar : disposition.FileName).Value;
            var hash = section.Headers.TryGetValue("X-Filehash", out var h) ? h.ToString() : null;
            parts[section.Headers["Content-ID"].ToString().Trim('<', '>')] = (name, bytes.ToArray(), hash);
        }
        return (records, parts);
    }

    /// <summary>Create always adds; update finds the record by @row.id or the key; upsert by the key.</summary>
    static List<object> Write(List<Table> tables, Table table, string method, JsonArray records,
        Dictionary<string, (string Name, byte[] Bytes, string Hash)> parts)
    {
        var now = DateTimeOffset.UtcNow;
        var key = table.Key == null ? null : table.Find(table.Key);
        var statuses = new List<object>();
        foreach (var node in records)
        {
            try
            {
                var data = node as JsonObject ?? throw new Refused(400, null, "A record must be an object");
                Record record = null;
                var keyNode = key == null ? null : data.FirstOrDefault(p => table.Find(p.Key) == key).Value;
                if (keyNode != null && method != "create")
                {
                    var keyValue = Convert(tables, key, keyNode, parts, now);
                    record = table.Records.FirstOrDefault(r => Equals(r.Values.GetValueOrDefault(key.Name), keyValue));
                }
                if (method == "update" && data["@row.id"] != null)
                    record = table.Records.FirstOrDefault(r => r.Id == (int)data["@row.id"]);
                if (method == "update" && record == null)
                    throw new Refused(404, null, "Record not found");

                var values = new Dictionary<string, object>(record?.Values ?? new(), StringComparer.OrdinalIgnoreCase);
                foreach (var (name, value) in data)
                {
                    if (name == "@row.id") continue;
                    var column = table.Find(name) ?? throw new Refused(400, name, "Column not found");
                    if (column.ReadOnly) throw new Refused(400, name, "Column is read-only");
                    values[column.Name] = Convert(tables, column, value, parts, now, values.GetValueOrDefault(column.Name) as Attachment);
                }
                var status = record == null ? 201 : 200;
                if (record == null) table.Records.Add(record = new Record { Id = table.NextId++, Created = now });
                record.Values = values;
                record.Modified = now;
                statuses.Add(new { status, id = record.Id, key = key == null ? null : values.GetValueOrDefault(key.Name) });
            }
            catch (Refused e)
            {
                statuses.Add(new { status = e.Status, errors = new[] { e.Body } });
            }
        }
        return statuses;
    }

    /// <summary>
    /// Reads a JSON value into the form a column of its type keeps. Date and Time are kept as times
    /// (Time on 0001-01-01), Duration in seconds, so that a read gives them back as they are.
    /// </summary>
    static object Convert(List<Table> tables, Column column, JsonNode value, Dictionary<string, (string Name, byte[] Bytes, string Hash)> parts,
        DateTimeOffset now, Attachment previous = null)
    {
        if (value == null) return null;
        var kind = value.GetValueKind();
        var text = kind == JsonValueKind.String ? (string)value : null;
        var invariant = CultureInfo.InvariantCulture;
        DateTimeOffset time;
        switch (column.Type)
        {
            case "Text":
                return text ?? value.ToJsonString();
            case "URL" when Uri.TryCreate(text, UriKind.Absolute, out _):
                return text;
            case "Numeric" when kind == JsonValueKind.Number:
                return (decimal)value;
            case "Numeric" when decimal.TryParse(text, NumberStyles.Number, invariant, out var number):
                return number;
            case "Checkbox" when kind is JsonValueKind.True or JsonValueKind.False:
                return (bool)value;
            case "Date" when DateTimeOffset.TryParse(text, invariant, DateTimeStyles.AssumeUniversal, out time):
                return new DateTimeOffset(time.DateTime.Date, TimeSpan.Zero);
            case "Time" when TimeSpan.TryParse(text, invariant, out var clock) && clock >= TimeSpan.Zero && clock.TotalDays < 1:
                return new DateTimeOffset(1, 1, 1, 0, 0, 0, TimeSpan.Zero) + clock;
            case "Time" when DateTimeOffset.TryParse(text, invariant, DateTimeStyles.AssumeUniversal, out time):
                return new DateTimeOffset(1, 1, 1, 0, 0, 0, TimeSpan.Zero) + time.TimeOfDay;
            case "Timestamp" when DateTimeOffset.TryParse(text, invariant, DateTimeStyles.AssumeUniversal, out time):
                return time;
            case "Duration" when kind == JsonValueKind.Number:
                return (long)value;
            case "Duration" when TimeSpan.TryParse(text, invariant, out var duration):
                return (long)duration.TotalSeconds;
            case "Attachment" when value is JsonObject seed:
                return new Attachment { Name = (string)seed["name"], Revision = 1, Bytes = Encoding.UTF8.GetBytes((string)seed["text"]), Modified = now };
            case "Attachment" when text != null && text.StartsWith("cid:") && parts.TryGetValue(text.Substring(4), out var part):
                var bytes = part.Hash == null ? part.Bytes
                    : StoredFiles(tables).FirstOrDefault(a => a.Hash == part.Hash)?.Bytes
                      ?? throw new Refused(400, column.Name, "No stored file has hash " + part.Hash);
                return new Attachment { Name = part.Name, Revision = (previous?.Revision ?? 0) + 1, Bytes = bytes, Modified = now };
        }
        throw new Refused(400, column.Name, "\"" + (text ?? value.ToJsonString()) + "\" is not a valid " + column.Type + " value");
    }

    static IEnumerable<Attachment> StoredFiles(List<Table> tables) =>
        tables.SelectMany(t => t.Records).SelectMany(r => r.Values.Values).OfType<Attachment>();

    /// <summary>
    /// The file hash that the restore program asks for: SHA-256 of the content laid out as a
    /// version 4 UUID whose byte 10 holds, in its upper four bits, the group of the content's length.
    /// </summary>
    public static string FileHash(byte[] content)
    {
        long[] groupLimits = [7168, 15360, 23552, 32768, 43008, 58368, 78848, 98304, 113664, 147456, 205824, 303104, 444416, 782336, 1740800];
        var group = groupLimits.Count(limit => content.Length > limit);
        var hash = SHA256.HashData(content);
        hash[6] = (byte)((hash[6] & 0x0F) | 0x40);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        hash[10] = (byte)((hash[10] & 0x0F) | (group << 4));
        var hex = System.Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
        return string.Join("-", hex[..8], hex[8..12], hex[12..16], hex[16..20], hex[20..32]);
    }
}
