/*
 * Tests of the talvofen backup program against a StandIn server for database 42, plus two private
 * Backup methods called through reflection. Backup adds the server's arguments, -folder and any
 * extra switches, and returns the exit code and console output. The cases run from a first full
 * backup, through an incremental run after changes on the server, to switches, configuration-file
 * settings, refused folders, old schema files and failed attachment downloads.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using LanlaNia.BackupRestore;
using LanlaNia.REST;
using Xunit;

namespace LanlaNia.Tests;

public class BackupTests
{
    const string CustomerHeader = "@row.id\tCode\tName\tBalance\tActive\tSince\tOpens\tLast Visit\tCall Time\tWebsite\tLogo\tDate Created\tDate Modified";

    static (int Code, string Output) Backup(StandIn server, string folder, params string[] more) =>
        Programs.Run("talvofen", folder, server.Args(42, ["-folder=" + folder, .. more]));

    /// <summary>
    /// Splits on CRLF only, so a value holding a CRLF break spans two entries.
    /// </summary>
    static string[] Lines(string file) => File.ReadAllText(file).Split("\r\n");

    [Fact]
    public void FullBackupWritesMapTablesAndFiles()
    {
        using var server = new StandIn();
        var folder = Programs.TempFolder();
        Assert.Equal(0, Backup(server, folder).Code);

        var map = File.ReadAllText(Path.Combine(folder, "42.talvofen"));
        Assert.Contains("Customer.csv -> Customer\n\tCode -> Code ;Text\n", map);
        Assert.Contains("\tLogo -> Logo ;Attachment\n", map);
        Assert.DoesNotContain("Label", map);
        var customers = Lines(Path.Combine(folder, "Customer.csv"));
        Assert.Equal(CustomerHeader, customers[0]);
        // A value holding quotes or a comma is quoted, with each inner quote doubled; the
        // attachment column holds a relative path under ./files.
        Assert.Equal("1\tC1\t\"Ada's \"\"Bits\"\", Ltd.\"\t1250.5\tTrue\t03/09/2020\t08:30\t01/09/2025 15:45:00\t01:30:00\thttps://ada.example.com/\t" +
                     "./files/r1c110-ada logo-R1.txt\t01/10/2025 09:00:00\t01/10/2025 09:00:00", customers[1]);
        // C2's name holds a line break, so its quoted value continues in the next CRLF-split
        // entry.
        Assert.Equal("2\tC2\t\"Bob", customers[2]);
        Assert.StartsWith("Builder\"\t-3\tFalse\t", customers[3]);
        Assert.Equal(4, Lines(Path.Combine(folder, "Order.csv")).Length - 1);

        var logo = Path.Combine(folder, "files", "r1c110-ada logo-R1.txt");
        Assert.Equal("Ada's logo\n", File.ReadAllText(logo));
        // The downloaded file takes the attachment's modification time as its last write time, in
        // UTC.
        Assert.Equal(new DateTime(2025, 1, 10, 9, 0, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(logo));
        Assert.Equal(4, Directory.GetFiles(Path.Combine(folder, "files")).Length);
    }

    [Fact]
    public void NextRunKeepsIntactRecordsDropsDeletedOnesAndOldRevisions()
    {
        var folder = Programs.TempFolder();
        using (var first = new StandIn()) Assert.Equal(0, Backup(first, folder).Code);

        // The server now lacks customer C2; then C1 is changed, C4 added and order 1002's invoice replaced.
        // Customer's Name and Order's Invoice column have no alias there, so they are asked for by name.
        var data = JsonNode.Parse(File.ReadAllText(StandIn.Sample));
        var tables = data["databases"]["42"]["tables"];
        var records = tables[0]["records"].AsArray();
        records.Remove(records.Single(r => (string)r["values"]["Code"] == "C2"));
        tables[0]["columns"][1].AsObject().Remove("alias");
        tables[1]["columns"][4].AsObject().Remove("alias");
        var dataFile = Path.Combine(folder, "..", Path.GetFileName(folder) + ".json");
        File.WriteAllText(dataFile, data.ToJsonString());
        using var server = new StandIn(dataFile);
        using (var api = server.Api(42))
        {
            api.Update("Customer", [new Dictionary<string, object> { ["@row.id"] = 1, ["Name"] = "Ada Two" }]);
            api.Create("Customer", [new Dictionary<string, object> { ["Code"] = "C4" }]);
            // A multipart/related upload puts the JSON records first, then the file, whose
            // Content-ID <new> matches the cid:new value; with no @row.id given, order 1002 is
            // found by its Number.
            var content = new MultipartContent("related") { new StringContent("[{\"Number\": 1002, \"Invoice\": \"cid:new\"}]", Encoding.UTF8, "application/json") };
            var file = new StringContent("Invoice 1002, corrected\n");
            file.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileNameStar = "invoice 1002.txt" };
            file.Headers.Add("Content-ID", "<new>");
            content.Add(file);
            Assert.Equal(200, api.Update("Order", (HttpContent)content).Single().Status);
        }

        var (code, output) = Backup(server, folder, "-verbose");
        Assert.Equal(0, code);
        // Customer: C2 is gone (1 deleted), C3 is unchanged (1 intact), and the changed C1 plus
        // the new C4 are fetched (2).
        Assert.Contains("Customer\nRetrieving table schema\nQuerying record list\nCreating temporary storage\nScanning data file\n1 records deleted, 1 records intact\n2 new and updated records", output);
        // Order: the two untouched orders stay intact, and only 1002 is fetched again.
        Assert.Contains("0 records deleted, 2 records intact\n1 new and updated records", output);
        var customers = File.ReadAllText(Path.Combine(folder, "Customer.csv"));
        Assert.Contains("\n1\tC1\tAda Two\t", customers);
        Assert.Contains("\tC4\t", customers);
        Assert.Contains("\n3\tC3\tCleo\t", customers);
        Assert.DoesNotContain("Bob", customers);
        var files = Path.Combine(folder, "files");
        // Bob's logo left with C2, and invoice 1002's first revision was replaced by R2; the two
        // unchanged files remain.
        Assert.Equal(["r1c110-ada logo-R1.txt", "r1c205-invoice 1001-R1.txt", "r2c205-invoice 1002-R2.txt"],
            Directory.GetFiles(files).Select(Path.GetFileName).Order());
        Assert.Equal("Invoice 1002, corrected\n", File.ReadAllText(Path.Combine(files, "r2c205-invoice 1002-R2.txt")));

        // A replace that fails before it moves anything leaves the data file as it was.
        var customersFile = Path.Combine(folder, "Customer.csv");
        // ReplaceDataFile with a missing source throws before it touches the target, which keeps
        // its content.
        Assert.Throws<FileNotFoundException>(() => Utilities.ReplaceDataFile(Path.Combine(folder, "missing.csv"), customersFile));
        Assert.Equal(customers, File.ReadAllText(customersFile));
    }

    [Fact]
    public void TableAndExcludeChooseTablesAndAnUnknownTableIsReported()
    {
        using var server = new StandIn();
        var folder = Programs.TempFolder();
        // Nope is unknown, so its error is reported and the run goes on to Order without -break;
        // the exit code is still 3.
        var (code, output) = Backup(server, folder, "-table=Nope", "-table=Order");
        Assert.Equal(3, code);
        Assert.Contains("ERROR: \"Nope\": Table \"Nope\" not found", output);
        Assert.Equal(["42.talvofen", "Order.csv"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());

        var other = Programs.TempFolder();
        // -exclude keeps every table but Order, and -debug=SkipFiles leaves out the attachment
        // downloads.
        Assert.Equal(0, Backup(server, other, "-exclude=Order", "-debug=SkipFiles").Code);
        Assert.Equal(["42.talvofen", "Customer.csv"], Directory.GetFiles(other).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void CsvOptionsDatedFolderTokenSkipFilesAndBreak()
    {
        using var server = new StandIn();
        var parent = Programs.TempFolder();
        // A token given as -user needs no password, and the folder name is a format pattern.
        var (code, _) = Programs.Run("talvofen", parent, [server.Url(42), "-user=0f8fad5bd9cb469fa16570867728950e",
            "-folder=b-{0:yyyy-MM-dd}", "-delimiter=;", "-quote='", "-linebreak=LF", "-encoding=utf-16", "-debug=SkipFiles"]);
        Assert.Equal(0, code);
        // The {0:yyyy-MM-dd} pattern is filled with the current date; the test expects the UTC
        // date.
        var folder = Path.Combine(parent, "b-" + DateTime.UtcNow.ToString("yyyy-MM-dd"));
        var bytes = File.ReadAllBytes(Path.Combine(folder, "Customer.csv"));
        Assert.Equal([0xFF, 0xFE], bytes[..2]);
        var text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        // With ' as the quote, only ' is doubled and the double quotes inside stay as they are.
        Assert.StartsWith(CustomerHeader.Replace('\t', ';') + "\n1;C1;'Ada''s \"Bits\", Ltd.';1250.5;", text);
        Assert.Contains("\n2;C2;'Bob\nBuilder';", text);
        // -linebreak=LF applies inside values and between rows alike, so no CR is written.
        Assert.DoesNotContain("\r", text);
        Assert.False(Directory.Exists(Path.Combine(folder, "files")));

        // -break stops at the unknown table, before Order is backed up.
        var stopped = Programs.TempFolder();
        Assert.Equal(3, Backup(server, stopped, "-table=Nope", "-table=Order", "-break").Code);
        Assert.False(File.Exists(Path.Combine(stopped, "Order.csv")));
    }

    [Fact]
    public void SettingsFromTheConfigFile()
    {
        using var server = new StandIn();
        var program = Programs.TempFolder();
        // The program's files are copied so that a talvofen.dll.config can be written beside
        // talvofen.dll, where ConfigurationManager reads appSettings.
        foreach (var file in Directory.GetFiles(Programs.Folder("talvofen")))
            File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        var folder = Path.Combine(program, "backup");
        var settings = new Dictionary<string, string>
        {
            ["url"] = server.Url(42), ["user"] = "admin@example.com", ["password"] = "secret", ["folder"] = folder,
            ["delimiter"] = ",", ["table"] = "Order", ["verbose"] = "yes"
        };
        // Each appSettings key is an option name without its dash, and a value such as yes
        // switches verbose on.
        File.WriteAllText(Path.Combine(program, "talvofen.dll.config"), "<configuration><appSettings>" +
            string.Concat(settings.Select(s => $"<add key=\"{s.Key}\" value=\"{s.Value}\" />")) + "</appSettings></configuration>");

        // With no arguments, the url, user, folder and switches all come from the config file.
        var (code, output) = Programs.Run("talvofen", program, [], program);
        Assert.Equal(0, code);
        Assert.Contains("Table 1 of 1: Order", output);
        Assert.StartsWith("@row.id,Number,Customer,Notes,Paid,Invoice,", File.ReadAllText(Path.Combine(folder, "Order.csv")));
    }

    [Fact]
    public void FolderOfAnotherDatabaseOrInUseIsRefused()
    {
        using var server = new StandIn();
        var folder = Programs.TempFolder();
        // An empty map file named for database 43 marks the folder as the backup of another
        // database.
        File.WriteAllText(Path.Combine(folder, "43.talvofen"), "");
        var (code, output) = Backup(server, folder);
        Assert.Equal(3, code);
        Assert.Contains("The folder contains backup of another database", output);
        Assert.False(File.Exists(Path.Combine(folder, "Customer.csv")));

        var busy = Programs.TempFolder();
        // Holding the map open with FileShare.None makes the folder look in use to the program.
        using (new FileStream(Path.Combine(busy, "42.talvofen"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            (code, output) = Backup(server, busy);
        }
        Assert.Equal(3, code);
        Assert.Contains("Another program backs up to this folder at the moment", output);
    }

    [Fact]
    public void OldSchemaFilesAreConvertedAndTheirDataKept()
    {
        using var server = new StandIn();
        var folder = Programs.TempFolder();
        // The old files: UTF-16, tab, CRLF, a names row and a types row, each with a trailing delimiter.
        var names = "Code\tName\tBalance\tActive\tSince\tOpens\tLast Visit\tCall Time\tWebsite\tLogo\tDate Created\tDate Modified\t";
        var types = "Text\tText\tNumber\tBoolean\tDate\tTime\tTimestamp\tDuration\tUrl\tAttachment\tTimestamp\tTimestamp\t";
        File.WriteAllText(Path.Combine(folder, "Customer.schema.csv"), names + "\r\n" + types + "\r\n", Encoding.Unicode);
        // The old data file starts with id rather than @row.id and has no trailing delimiter.
        File.WriteAllText(Path.Combine(folder, "Customer.csv"), "id\t" + names.TrimEnd('\t') + "\r\n" +
            "1\tC1\tOld Ada\t\t\t\t\t\t\t\t\t\t01/10/2025 09:00:00\r\n" +
            "2\tC2\tOld Bob\t\t\t\t\t\t\t\t\t\t02/11/2025 10:30:00\r\n" +
            "3\tC3\tOld Cleo\t\t\t\t\t\t\t\t\t\t02/11/2025 10:30:00\r\n", Encoding.Unicode);

        var (code, output) = Backup(server, folder, "-verbose");
        Assert.Equal(0, code);
        // All three old rows count as intact, so their Old names stay in place of the server's
        // values.
        Assert.Contains("0 records deleted, 3 records intact", output);
        // Old type names are mapped to the server's: Number becomes Numeric and Boolean becomes
        // Checkbox.
        Assert.Contains("\tBalance -> Balance ;Numeric\n\tActive -> Active ;Checkbox\n", File.ReadAllText(Path.Combine(folder, "42.talvofen")));
        var customers = Lines(Path.Combine(folder, "Customer.csv"));
        Assert.Equal(CustomerHeader, customers[0]);
        Assert.StartsWith("1\tC1\tOld Ada\t", customers[1]);
        Assert.True(File.Exists(Path.Combine(folder, "Order.csv")));
    }

    [Fact]
    public void WrongPasswordGivesTheServersMessage()
    {
        using var server = new StandIn();
        var folder = Programs.TempFolder();
        var (code, output) = Programs.Run("talvofen", folder, [server.Url(42), "-user=admin@example.com", "-password=wrong", "-folder=" + folder]);
        Assert.Equal(3, code);
        Assert.Contains("ERROR: Invalid email, password or token", output);
    }

    [Theory]
    [InlineData("ada logo.txt;3;44a2f3a9-b0cf-4ef2-adbc-6ab66d2a8454", "r7c21-ada logo-R3.txt")]
    [InlineData("a;b.txt;12;44a2f3a9-b0cf-4ef2-adbc-6ab66d2a8454", "r7c21-a;b-R12.txt")]
    [InlineData("plain.doc", "r7c21-plain-R1.doc")]
    public void AttachmentFileNameTakesRevisionFromTheServersValue(string value, string fileName)
    {
        // The value is name;revision;guid, and the last two fields are taken as revision and guid,
        // so "a;b.txt;12;..." keeps the name a;b with revision 12. A bare name gets revision 1.
        // The result is r<record>c<column>-<name>-R<revision><extension>.
        Assert.Equal(fileName, Programs.Call(typeof(LanlaNia.BackupRestore.Backup), "BuildFileName", 7, 21, value));
    }

    [Fact]
    public void IncrementalScanKeepsIntactRowsAndCountsDeletedOnes()
    {
        var folder = Programs.TempFolder();
        var data = Path.Combine(folder, "T.csv");
        File.WriteAllText(data, "@row.id\tName\tFile\tModified\r\n1\tsame\t\t2025-01-10T09:00:00+00:00\r\n" +
            "2\tchanged\t\t2025-01-10T09:00:00+00:00\r\n3\tdeleted\t\t2025-01-10T09:00:00+00:00\r\n");
        Directory.CreateDirectory(Path.Combine(folder, "files"));
        // The attachment file of row 3 in column 5, which must be removed along with its row.
        File.WriteAllText(Path.Combine(folder, "files", "r3c5-x-R1.txt"), "");
        Table.Column[] schema = [new() { Name = "Name" }, new() { Id = 5, Name = "File", Type = ColumnType.Attachment }, new() { Name = "Modified", Kind = ColumnKind.DateModified }];
        // The server's record list: row 1 differs only by 400 ms and counts as intact, row 2 is a
        // second newer and counts as changed, and row 3 is missing, so it counts as deleted.
        var ids = new Dictionary<int, DateTimeOffset>
        {
            [1] = new DateTimeOffset(2025, 1, 10, 9, 0, 0, 400, TimeSpan.Zero),
            [2] = new DateTimeOffset(2025, 1, 10, 9, 0, 1, TimeSpan.Zero)
        };
        var removed = new List<string>();
        var output = new StringWriter();
        // The last two elements are counters that the method fills; they are read back after the
        // call.
        object[] args = [new CsvReader(data), schema, new CsvWriter(output), Path.Combine(folder, "files"), ids, removed, 0, 0];
        Programs.Call(typeof(LanlaNia.BackupRestore.Backup), "ProcessLocalRecords", args);

        Assert.Equal((1, 1), ((int)args[6], (int)args[7]));
        // Intact rows are removed from ids, leaving only row 2 to be fetched from the server.
        Assert.Equal([2], ids.Keys);
        // Only the intact row is copied, written by the CsvWriter with commas and CRLF.
        Assert.Equal("@row.id,Name,File,Modified\r\n1,same,,2025-01-10T09:00:00+00:00\r\n", output.ToString());
        Assert.Equal([Path.Combine(folder, "files", "r3c5-x-R1.txt")], removed);

        // A header whose columns don't match the schema makes the method throw
        // InvalidOperationException, which reflection wraps in TargetInvocationException.
        args[0] = new CsvReader(new StringReader("@row.id\tOther\tFile\tModified\n"));
        var e = Assert.Throws<System.Reflection.TargetInvocationException>(() => Programs.Call(typeof(LanlaNia.BackupRestore.Backup), "ProcessLocalRecords", args));
        Assert.IsType<InvalidOperationException>(e.InnerException);
    }

    [Fact]
    public void FailedAttachmentIsReportedAndItsRecordKeptForTheNextRun()
    {
        using var server = new StandIn();
        var folder = Programs.TempFolder();
        // A folder in the way of the downloaded file makes the download fail.
        Directory.CreateDirectory(Path.Combine(folder, "files", "r1c110-ada logo-R1.txt"));
        var (code, output) = Backup(server, folder, "-table=Customer");
        Assert.Equal(3, code);
        // The error names the file that could not be written, and without -break the run goes on.
        Assert.Contains("ERROR: \"r1c110-ada logo-R1.txt\": ", output);
        var customers = Lines(Path.Combine(folder, "Customer.csv"));
        Assert.StartsWith("1\tC1\t", customers[1]);
        Assert.StartsWith("3\tC3\t", customers[4]);
        // Row 1 is still written, but its last column, Date Modified, holds a fixed early value
        // instead of the server's time, so that the next run's comparison treats the row as
        // changed.
        Assert.EndsWith("\t01/01/2000", customers[1]);
        // Bob's attachment is still downloaded after the failed one.
        Assert.True(File.Exists(Path.Combine(folder, "files", "r2c110-bob-R1.txt")));
    }

    [Fact]
    public void ChangedColumnTypeInTheMapForcesAFullBackup()
    {
        using var server = new StandIn();
        var folder = Programs.TempFolder();
        Assert.Equal(0, Backup(server, folder).Code);
        var map = Path.Combine(folder, "42.talvofen");
        // Change Balance's type in the map so that it differs from the server's.
        File.WriteAllText(map, File.ReadAllText(map).Replace("Balance ;Numeric", "Balance ;Text"));

        var (code, output) = Backup(server, folder, "-verbose");
        Assert.Equal(0, code);
        Assert.Contains("\"Customer\": schema is changed, performing full backup", output);
        // Rows still count as intact, and the rewritten map carries the server's type again.
        Assert.Contains("0 records deleted, 3 records intact", output);
        Assert.Contains("Balance ;Numeric", File.ReadAllText(map));
    }
}
