/*
 * Tests restoring tables into database 43 on an in-process server. Restores run the ralrorix
 * program as a separate process, and Upload calls Restore.ProcessTable directly. The talvofen
 * program backs databases up into fresh temp folders, giving both restore sources and a way to
 * read a restored database back, and Comparable turns a backup table into comparable strings. The
 * cases cover round trips, the errors file written beside the data file, exit code 3 on failure,
 * table selection, privilege refusal, value conversion, column map refusals, and batches closed by
 * record count or size.
 */
using System.Text.RegularExpressions;
using LanlaNia.BackupRestore;
using LanlaNia.REST;
using Xunit;

namespace LanlaNia.Tests;

public class RestoreTests
{
    /// <summary>
    /// Every restore targets database 43, whatever database the backup came from.
    /// </summary>
    static (int Code, string Output) Restore(StandIn server, string folder, params string[] more) =>
        Programs.Run("ralrorix", folder, server.Args(43, more));

    static string BackUp(StandIn server, int db)
    {
        var folder = Programs.TempFolder();
        // The test fails at once unless the backup exits with 0; the returned folder holds its CSV
        // files.
        Assert.Equal(0, Programs.Run("talvofen", folder, server.Args(db, "-folder=" + folder)).Code);
        return folder;
    }

    static List<string[]> ReadCsv(string file)
    {
        using var reader = new CsvReader(file);
        var rows = new List<string[]>();
        while (reader.Read()) rows.Add(reader.GetRecord());
        return rows;
    }

    /// <summary>A backup's rows without the row id and the creation and modification times; a file by its name and content.</summary>
    static IEnumerable<string> Comparable(string folder, string table) => ReadCsv(Path.Combine(folder, table + ".csv")).Select(row =>
        string.Join("|", row[1..^2].Select(f => f.StartsWith("./files/")
            ? Regex.Replace(f, @"r\d+c\d+-(.*)-R\d+", "$1") + ":" + File.ReadAllText(Path.Combine(folder, f)) : f)));

    [Fact]
    public void RestoredBackupMatchesItsSourceAndARepeatReusesFilesAndRows()
    {
        using var server = new StandIn();
        var source = BackUp(server, 42);
        // A logo larger than the second run's 20 KB batches: that run can send it only by its hash.
        File.WriteAllText(Path.Combine(source, "files", "r1c110-ada logo-R1.txt"), new string('a', 40000));
        var map = "-file=" + Path.Combine(source, "42.talvofen");
        Assert.Equal(0, Restore(server, source, map).Code);
        // The second run loads the same map again with -t=20, which is 20 × 1024 = 20480 bytes per
        // batch; both runs must exit with 0 and leave no Customer errors file.
        Assert.Equal(0, Restore(server, source, map, "-t=20").Code);
        Assert.False(File.Exists(Path.Combine(source, "Customer.errors.csv")));

        var target = BackUp(server, 43);
        // In the target backup, attachment names carry the target's own row and column numbers;
        // the regex in Comparable strips them, so only the name and content are compared.
        Assert.Equal(Comparable(source, "Customer"), Comparable(target, "Customer"));
        Assert.Equal(Comparable(source, "Order"), Comparable(target, "Order"));
        // ElementAt(1) is the first data row, because ReadCsv keeps the header as element 0. It
        // must hold the 40000-character logo written above.
        Assert.Contains("./files/ada logo.txt:" + new string('a', 40000), Comparable(target, "Customer").ElementAt(1));
    }

    [Fact]
    public void BadRowsGoToTheErrorsFileWithTheirReasonAndTheOthersLoad()
    {
        using var server = new StandIn();
        var folder = Programs.TempFolder();
        File.WriteAllText(Path.Combine(folder, "big.bin"), new string('b', 30000));
        File.WriteAllText(Path.Combine(folder, "people.talvofen"), "people.csv -> Customer\n\tCode -> Code\n\tBalance -> Balance\n\tSince -> Since\n\tLogo -> Logo\n\tWebsite -> Website\n");
        File.WriteAllText(Path.Combine(folder, "people.csv"), "Code,Balance,Since,Logo,Website\n" +
            "G1,1.5,2024-01-02,,https://ok.example/\nB1,abc,,,\nB2,1,someday,,\nB3,1,,missing.txt,\nB4,1,,big.bin,\nB5,1,,,not a url\nG2,2,,,\n");

        var (code, output) = Restore(server, folder, "-file=" + Path.Combine(folder, "people.talvofen"), "-t=20");
        // Exit code 3 means some rows failed; the good rows are still loaded.
        Assert.Equal(3, code);
        Assert.Contains("\"Customer\": errors were written to \"people.errors.csv\"", output);
        var errors = ReadCsv(Path.Combine(folder, "people.errors.csv"));
        Assert.Equal(["Code", "Balance", "Since", "Logo", "Website"], errors[0]);
        // The errors file repeats the header and holds only the five bad rows, in file order, each
        // with its reason as an added last field.
        Assert.Equal(["B1", "B2", "B3", "B4", "B5"], errors.Skip(1).Select(e => e[0]));
        Assert.Equal(["\"Balance\": failed to convert \"abc\" to Numeric", "\"Since\": failed to convert \"someday\" to Date",
            "\"Logo\": file \"" + Path.Combine(folder, "missing.txt") + "\" does not exist"], errors[1..4].Select(e => e[^1]));
        // A 30000-byte attachment makes the row somewhat over 30000 bytes, past the 20480-byte
        // limit that -t=20 sets.
        Assert.Matches(@"^Row size 30\d{3} exceeds maximum of 20480 bytes$", errors[4][^1]);
        // This reason names the column without quotes, unlike the conversion reasons above.
        Assert.Equal("Website: \"not a url\" is not a valid URL value", errors[5][^1]);

        using var api = server.Api(43);
        // Only rows that Updated reports are retrieved, so the check sees just what this restore
        // wrote.
        var loaded = api.Retrieve("Customer", ["Code"], api.Updated("Customer").Select(u => u.Id));
        Assert.Equal(["G1", "G2"], loaded.Select(r => (string)r["Code"]));
    }

    [Fact]
    public void TableExcludeAndManageDataChecks()
    {
        using var server = new StandIn();
        var source = BackUp(server, 42);
        var map = "-file=" + Path.Combine(source, "42.talvofen");
        // -table=Order restores Order alone, so Customer shows no updates and Order shows its
        // three rows.
        Assert.Equal(0, Restore(server, source, map, "-table=Order").Code);
        using (var api = server.Api(43))
        {
            Assert.Empty(api.Updated("Customer"));
            Assert.Equal(3, api.Updated("Order").Count());
        }

        // Naming a table the map lacks makes the run fail with exit code 3.
        var (code, output) = Restore(server, source, map, "-exclude=Nope");
        Assert.Equal(3, code);
        Assert.Contains("ERROR: \"Nope\" not found in the map", output);

        (code, output) = Programs.Run("ralrorix", source, [server.Url(43), "-user=viewer@example.com", "-password=secret", map]);
        Assert.Equal(3, code);
        Assert.Contains("ERROR: The user has no Manage Data setup privilege", output);
    }

    [Fact]
    public void StarMapWithOverrideAndRemovalUploadedInSeveralBatches()
    {
        using var server = new StandIn();
        var folder = Programs.TempFolder();
        // '* -> *' maps each file column to the same name, 'Full name -> Name' overrides one of
        // them, and 'Website ->' with no target drops Website, which is why Website reads back
        // null.
        File.WriteAllText(Path.Combine(folder, "people.map"), "people.csv -> Customer\n\t* -> *\n\tFull name -> Name\n\tWebsite ->\n");
        File.WriteAllText(Path.Combine(folder, "people.csv"), "Code;Full name;Balance;Website;Extra\n" +
            string.Concat(Enumerable.Range(1, 30).Select(i => $"P{i};Person {i};{i};https://p{i}.example/;x\n")));

        // -t=1 allows 1024 bytes per batch, so the 30 records need several batches; with -verbose
        // each batch prints "...from n to m", and the last one ends at 30.
        var (code, output) = Restore(server, folder, "-file=people.map", "-t=1", "-verbose");
        Assert.Equal(0, code);
        Assert.True(Regex.Matches(output, @"\.\.\.from \d+ to \d+").Count > 1);
        Assert.Contains("to 30\n", output);
        using var api = server.Api(43);
        var rows = api.Retrieve("Customer", ["Code", "Name", "Balance", "Website"], api.Updated("Customer").Select(u => u.Id)).ToList();
        Assert.Equal(30, rows.Count);
        // Rows are expected in file order, so index 6 is P7; Balance comes back as a double.
        Assert.Equal(("P7", "Person 7", 7.0, null), ((string)rows[6]["Code"], (string)rows[6]["Name"], (double)rows[6]["Balance"], rows[6]["Website"]));
    }

    /// <summary>Uploads a CSV text into the empty database's Customer table through Restore.ProcessTable.</summary>
    static bool Upload(StandIn server, string csv, Mapping.Column[] columns, out string dataFile, int size = 19456000, Progress progress = null)
    {
        // Each call uses a fresh folder, so the errors file lands beside the data as t.errors.csv,
        // which the conversion test finds through Path.ChangeExtension.
        dataFile = Path.Combine(Programs.TempFolder(), "t.csv");
        File.WriteAllText(dataFile, csv);
        using var api = server.Api(43);
        return LanlaNia.BackupRestore.Restore.ProcessTable(api, dataFile, "Customer", columns, new CsvSettings(), size, progress);
    }

    static Mapping.Column[] Columns(params string[] names) => names.Select(n => new Mapping.Column(n)).ToArray();

    [Fact]
    public void ValuesConvertByColumnTypeAndUnconvertibleOnesAreRefused()
    {
        using var server = new StandIn();
        var progress = new Progress { OnError = (_, _, _) => false };
        // K1 and K2 hold only convertible values; K3 to K6 each hold one value the column type
        // refuses.
        Assert.False(Upload(server, "Code,Active,Opens,Call Time,Last Visit,Since\n" +
            "K1,Y,10:15,01:30:00,2025-01-02 03:04:05,2024-02-29\nK2,no,23:59,2.00:00:00,2025-01-02T03:04:05+02:00,\n" +
            "K3,maybe,,,,\nK4,1,later,,,\nK5,0,,long,,\nK6,TRUE,,,soon,\n",
            Columns("Code", "Active", "Opens", "Call Time", "Last Visit", "Since"), out var dataFile, progress: progress));

        Assert.Equal(["\"Active\": failed to convert \"maybe\" to Checkbox", "\"Opens\": failed to convert \"later\" to Time",
            "\"Call Time\": failed to convert \"long\" to Duration", "\"Last Visit\": failed to convert \"soon\" to Timestamp"],
            ReadCsv(Path.ChangeExtension(dataFile, ".errors.csv")).Skip(1).Select(e => e[^1]));
        using var api = server.Api(43);
        var rows = api.Retrieve("Customer", ["Code", "Active", "Opens", "Call Time", "Last Visit", "Since"], api.Updated("Customer").Select(u => u.Id)).ToList();
        Assert.Equal(["K1", "K2"], rows.Select(r => (string)r["Code"]));
        // Call Time is stored in seconds, so 01:30:00 is 5400 and 2.00:00:00 is two days, 172800.
        // A timestamp with no offset is expected to equal 03:04:05 UTC.
        Assert.Equal((true, new TimeSpan(10, 15, 0), 5400L, new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero), new DateTime(2024, 2, 29)),
            ((bool)rows[0]["Active"], ((DateTimeOffset)rows[0]["Opens"]).TimeOfDay, (long)rows[0]["Call Time"], (DateTimeOffset)rows[0]["Last Visit"], ((DateTimeOffset)rows[0]["Since"]).Date));
        // 03:04:05+02:00 is the instant 01:04:05 UTC, and the empty Since stays null.
        Assert.Equal((false, 172800L, new DateTimeOffset(2025, 1, 2, 1, 4, 5, TimeSpan.Zero), null),
            ((bool)rows[1]["Active"], (long)rows[1]["Call Time"], (DateTimeOffset)rows[1]["Last Visit"], rows[1]["Since"]));
    }

    [Fact]
    public void ProcessTableWithoutProgressRefusesABadColumnMapOrMissingFile()
    {
        using var server = new StandIn();
        // Runs Upload with no Progress and returns the RestoreException message, so each case
        // checks the exact wording.
        string Refusal(string header, params Mapping.Column[] columns) =>
            Assert.Throws<RestoreException>(() => Upload(server, header, columns, out _)).Message;

        Assert.Equal("Column \"Nope\" is not found in the file", Refusal("Code,Name\n", Columns("Nope")));
        Assert.Equal("Column \"Nope\" is not found in the database", Refusal("Code,Name\n", new Mapping.Column("Name", "Nope")));
        Assert.Equal("Column \"Date Created\" is not updateable", Refusal("Code,Date Created\n", Columns("Date Created")));
        Assert.Equal("Column \"Label\" is not updateable", Refusal("@row.id,Label\n", Columns("Label")));
        // The star rule counts only as the first mapping.
        Assert.Equal("Column \"*\" is not found in the file", Refusal("Code,Name\n", Columns("Code", "*")));

        using var api = server.Api(43);
        // A missing data file surfaces as a RestoreException whose inner exception is a
        // FileNotFoundException.
        var e = Assert.Throws<RestoreException>(() => LanlaNia.BackupRestore.Restore.ProcessTable(api, "/nowhere/t.csv", "Customer", Columns("Code"), new CsvSettings(), 1000));
        Assert.IsType<FileNotFoundException>(e.InnerException);
    }

    [Fact]
    public void AfterAnIdColumnReadOnlyCreationAndModificationColumnsAreSkipped()
    {
        using var server = new StandIn();
        Assert.True(Upload(server, "@row.id,Code,Date Created,Date Modified\n9,S1,01/01/2020 00:00:00,01/01/2020 00:00:00\n",
            Columns("Code", "Date Created", "Date Modified"), out _));
        using var api = server.Api(43);
        // The database starts empty, so the loaded row gets id 1 and not the file's 9.
        var row = api.Retrieve("Customer", ["Code", "Date Created"], [1]).Single();
        Assert.Equal("S1", row["Code"]);
        // A creation year other than 2020 shows that the file's Date Created value was ignored.
        Assert.NotEqual(2020, ((DateTimeOffset)row["Date Created"]).Year);
    }

    [Fact]
    public void BatchesCloseAt500RecordsOrAtTheSizeLimit()
    {
        using var server = new StandIn();
        var batches = new List<(int, int)>();
        var progress = new Progress { OnRecordProgress = (start, length, _) => batches.Add((start, length)) };
        Assert.True(Upload(server, "Code\n" + string.Concat(Enumerable.Range(1, 501).Select(i => $"S{i}\n")), Columns("Code"), out _, progress: progress));
        // 501 one-field records split at the 500-record cap. Progress reports each batch as a
        // start index and a length.
        Assert.Equal([(0, 500), (500, 1)], batches);

        // Each record is {"Code":"Tn"}, 13 characters (T10: 14), so three fit in 45.
        batches.Clear();
        Assert.True(Upload(server, "Code\n" + string.Concat(Enumerable.Range(1, 10).Select(i => $"T{i}\n")), Columns("Code"), out _, 45, progress));
        // Three records take 39 characters plus any separators, and a fourth would pass 45, so
        // batches close at three and T10 goes alone.
        Assert.Equal([(0, 3), (3, 3), (6, 3), (9, 1)], batches);
    }
}
