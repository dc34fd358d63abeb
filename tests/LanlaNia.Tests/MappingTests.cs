/*
 * Tests the text form of a table map. A map written by Write must read back through Read with its
 * file names, database names and column types. Other cases cover comment lines, type suffixes and
 * the inputs Read rejects.
 */
using LanlaNia.BackupRestore;
using LanlaNia.REST;
using Xunit;

namespace LanlaNia.Tests;

public class MappingTests
{
    [Fact]
    public void WrittenMapReadsBackWithItsTypes()
    {
        var text = new StringWriter();
        Mapping.WriteComment(text, "made by a test");
        Mapping.Write(text, [
            new Mapping.Table("Customer", new Mapping.Column("Code", ColumnType.Text), new Mapping.Column("Logo", ColumnType.Attachment)),
            new Mapping.Table("a.csv", "Order", new Mapping.Column("Num", "Number"))]);

        var tables = Mapping.Read(new StringReader(text.ToString())).ToArray();
        // The Customer table was built without a file name, so it reads back as Customer.csv.
        Assert.Equal(["Customer.csv", "a.csv"], tables.Select(t => t.File));
        Assert.Equal(["Customer", "Order"], tables.Select(t => t.Database));
        Assert.Equal([ColumnType.Text, ColumnType.Attachment], tables[0].Columns.Select(c => c.Type));
        // A type given as the string "Number" rather than a ColumnType reads back as Unknown.
        Assert.Equal(("Num", "Number", ColumnType.Unknown), (tables[1].Columns[0].File, tables[1].Columns[0].Database, tables[1].Columns[0].Type));
    }

    [Fact]
    public void CommentsAndDoubledSemicolonLinesAndTypeSuffixes()
    {
        var tables = Mapping.Read(new StringReader(
            "; comment\n\n;;odd.csv -> Odd\n\tA -> B ;Numeric\n; comment between columns\n\tC -> D;E\n\n; tail\nx.csv -> X\n\t* -> *\n")).ToArray();
        // A line starting with ";;" is not a comment; one ';' is dropped and the rest is the file
        // name.
        Assert.Equal(";odd.csv", tables[0].File);
        Assert.Equal(("B", ColumnType.Numeric), (tables[0].Columns[0].Database, tables[0].Columns[0].Type));
        // ";E" is no type name, so it stays in the column name.
        Assert.Equal(("D;E", ColumnType.Unknown), (tables[0].Columns[1].Database, tables[0].Columns[1].Type));
        Assert.Equal("*", tables[1].Columns[0].File);
    }

    [Fact]
    public void MalformedMapsAreRefused()
    {
        // A table line with no file name, or a table with no column lines, gives
        // InvalidDataException; a column line without an arrow gives SettingsErrorException. A map
        // holding only comments reads as null.
        Assert.Throws<InvalidDataException>(() => Mapping.Read(new StringReader("-> T\n\tA -> A\n")));
        Assert.Throws<InvalidDataException>(() => Mapping.Read(new StringReader("t.csv -> T\n\n")));
        Assert.Throws<SettingsErrorException>(() => Mapping.Read(new StringReader("t.csv -> T\n\tA\n")));
        Assert.Null(Mapping.Read(new StringReader("; only a comment\n")));
    }
}
