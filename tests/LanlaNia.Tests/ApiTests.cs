/*
 * Runs the REST client against a StandIn server. A record that is created and then updated must
 * read back, and a JSON error reply must surface as an ApiException with the server's message and
 * status.
 */
using LanlaNia.REST;
using Xunit;

namespace LanlaNia.Tests;

public class ApiTests
{
    [Fact]
    public void CreatedThenUpdatedRecordReadsBack()
    {
        using var server = new StandIn();
        using var api = server.Api(43);
        var created = api.Create("Customer", [new Dictionary<string, object> { ["Code"] = "N1", ["Balance"] = 7.5m }]).Single();
        Assert.Equal(201, created.Status);

        var updated = api.Update("customers", [new Dictionary<string, object> { ["@row.id"] = created.Id, ["name"] = "Nia" }]).Single();
        Assert.Equal((200, created.Id), (updated.Status, updated.Id));

        // Names here differ in case from the first call, and Retrieve keys each row by the column
        // names as asked; the decimal Balance comes back as a double.
        var row = api.Retrieve("Customer", ["Code", "Name", "balance"], [created.Id]).Single();
        Assert.Equal(("N1", "Nia", 7.5), ((string)row["Code"], (string)row["Name"], (double)row["balance"]));
        Assert.Equal(created.Id, api.Updated("Customer").Single().Id);
    }

    [Fact]
    public void JsonErrorReplyBecomesApiExceptionWithTheServersMessage()
    {
        using var server = new StandIn();
        using var api = server.Api(42, "admin@example.com", "wrong");
        var error = Assert.Throws<ApiException>(() => api.User());
        Assert.Equal("Invalid email, password or token", error.Message);
        Assert.Equal(401, error.Error);
    }
}
