/*
 * Tests how command-line text becomes settings. TryParseApiUrl accepts a bare database number or a
 * URL holding one and yields an API base ending in a slash, from which GetDBId takes the id back.
 * ParseArguments accepts short option forms and repeated table options, returns false for the bad
 * inputs listed, and throws SettingsErrorException for a zero batch size.
 */
using LanlaNia.BackupRestore;
using Xunit;

namespace LanlaNia.Tests;

public class SettingsTests
{
    [Theory]
    [InlineData("42", "https://www.lanlania.net/secure/api/v2/42/", "42")]
    [InlineData("https://host.example/db/42-1/tables", "https://host.example/api/v2/42-1/", "42-1")]
    [InlineData("http://127.0.0.1:5080/secure/api/v2/43", "http://127.0.0.1:5080/secure/api/v2/43/", "43")]
    public void AnyDatabaseUrlOrNumberBecomesTheApiBase(string given, string api, string id)
    {
        Assert.True(Settings.TryParseApiUrl(given, out var uri));
        Assert.Equal(api, uri.ToString());
        Assert.Equal(id, new BackupSettings { Uri = uri }.GetDBId());
    }

    [Fact]
    public void TextWithoutDatabaseNumberIsNoUrl()
    {
        Assert.False(Settings.TryParseApiUrl("https://host.example/about", out _));
    }

    [Fact]
    public void ArgumentsTakeAbbreviationsAndRepeatedTables()
    {
        var settings = new BackupSettings();
        // -a and -table both add to Tables, in order; -d=; sets the column delimiter to ';'.
        Assert.True(settings.ParseArguments(["42", "-u=me", "-p=pw", "-a=One", "-table=Two", "-f=dir", "-v", "-b", "-d=;", "-debug=skipfiles"]));
        Assert.Equal(("me", "pw", "dir", ';'), (settings.User, settings.Password, settings.Folder, settings.CsvSettings.ColumnDelimiter));
        Assert.Equal(["One", "Two"], settings.Tables);
        Assert.True(settings.Verbose && settings.BreakOnFirstError);
        Assert.Equal(Backup.DebugFlags.SkipFiles, settings.DebugFlags);

        var restore = new RestoreSettings();
        Assert.True(restore.ParseArguments(["42", "-x=One", "-x=Two", "-t=10", "-file=map.talvofen"]));
        Assert.Equal(["One", "Two"], restore.ExcludeTables);
        // -t is counted in kilobytes: 10 becomes 10240 bytes.
        Assert.Equal((10240, "map.talvofen"), (restore.UploadBatchSize, restore.File));
    }

    [Theory]
    [InlineData("42", "-break=x")]
    [InlineData("42", "-verbose=yes")]
    [InlineData("42", "43")]
    [InlineData("42", "-table=T", "-exclude=U")]
    [InlineData("42", "-delimiter=ab")]
    [InlineData("42", "-linebreak=cr")]
    [InlineData("42", "-zzz")]
    public void BadArgumentsAreRefused(params string[] args)
    {
        // The cases are a value given to a flag, a second database, table and exclude together, a
        // two-character delimiter, an unknown line break and an unknown option.
        Assert.False(new BackupSettings().ParseArguments(args));
    }

    [Fact]
    public void UploadBatchSizeMustBePositive()
    {
        Assert.Throws<SettingsErrorException>(() => new RestoreSettings().ParseArguments(["42", "-t=0"]));
    }
}
