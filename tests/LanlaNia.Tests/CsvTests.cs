/*
 * Tests CSV writing and reading and line-break normalization on small in-memory texts. Each
 * reading case goes through ReadAll, so every record comes back as a string array in file order.
 * The cases cover quoting, delimiter and quote detection, control characters and per-record field
 * counts.
 */
using LanlaNia.BackupRestore;
using Xunit;

namespace LanlaNia.Tests;

public class CsvTests
{
    static List<string[]> ReadAll(string text, CsvSettings settings = null)
    {
        var records = new List<string[]>();
        using var reader = new CsvReader(new StringReader(text), settings);
        while (reader.Read()) records.Add(reader.GetRecord());
        return records;
    }

    [Fact]
    public void WrittenValuesReadBackQuotedWithDoubledQuotesBreaksAndNoControlCharacters()
    {
        var settings = new CsvSettings('\t') { QuoteChar = '"', RemoveControlChars = true };
        var text = new StringWriter();
        using (var writer = new CsvWriter(text, settings))
        {
            writer.WriteRecord("plain", "tab\there", "say \"hi\"", "two\nlines", "bell\a", null);
            writer.WriteRecord(1, 2.5m, true);
        }
        // Values holding the tab, a quote or a line break are quoted and their quotes doubled, a
        // lone \n is written as \r\n, the bell is dropped, null becomes an empty field, and 2.5m
        // and true are written as 2.5 and True.
        Assert.Equal("plain\t\"tab\there\"\t\"say \"\"hi\"\"\"\t\"two\r\nlines\"\tbell\t\r\n1\t2.5\tTrue\r\n", text.ToString());

        var records = ReadAll(text.ToString(), settings);
        Assert.Equal(["plain", "tab\there", "say \"hi\"", "two\r\nlines", "bell", ""], records[0]);
        Assert.Equal(["1", "2.5", "True"], records[1]);
    }

    [Fact]
    public void ReaderDetectsDelimiterAndQuoteFromTheFirstOnesItMeets()
    {
        // With no settings the first ';' and the first ''' fix the delimiter and quote, so ','
        // stays inside "x,y", the blank line yields no record and '' reads as one quote.
        var records = ReadAll("a;'b;c';d\r\n\r\nx,y;'it''s'\n");
        Assert.Equal([["a", "b;c", "d"], ["x,y", "it's"]], records);
    }

    [Fact]
    public void ControlCharactersAreDroppedOnlyWhenAskedElseRefused()
    {
        Assert.Equal(["ab"], ReadAll("a\ab", new CsvSettings { RemoveControlChars = true })[0]);
        Assert.Throws<FileFormatException>(() => ReadAll("a\ab"));
    }

    [Fact]
    public void EachRecordHasItsOwnWidth()
    {
        // A short row after a wider one has no stale value; a trailing delimiter adds an empty field,
        // at the end of the file too.
        var records = ReadAll("a\tb\tc\n1\t2\t3\nx\ty\nlast\t\n");
        Assert.Equal(["x", "y"], records[2]);
        Assert.Equal(["last", ""], records[3]);
        Assert.Equal(["end", ""], ReadAll("end\t")[0]);
    }

    [Fact]
    public void NormalizeRewritesOtherBreaksAndKeepsAStringAlreadyInForm()
    {
        Assert.Equal("a\r\nb\r\nc\r\nd", LineBreaks.Normalize("a\rb\nc\r\nd"));
        Assert.Equal("a\nb\nc\nd", LineBreaks.Normalize("a\rb\nc\r\nd", LineBreakForm.LF));
        var same = "a\r\nb";
        // Assert.Same proves that text already in CRLF form comes back as the same instance.
        Assert.Same(same, LineBreaks.Normalize(same));
    }
}
