using System.Diagnostics;
using System.Reflection;
using LanlaNia.REST;
using Microsoft.AspNetCore.Builder;

namespace LanlaNia.Tests;

/// <summary>The stand-in server of stubs/, started in-process on a free loopback port.</summary>
public sealed class StandIn : IDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string Sample = Path.Combine(Root, "stubs", "LanlaNiaServer", "sample.json");
    readonly WebApplication app;

    public StandIn(string dataFile = null)
    {
        app = LanlaNiaServer.Server.Start(["--urls", "http://127.0.0.1:0"], dataFile ?? Sample);
    }

    public string Url(int db) => app.Urls.First() + "/secure/api/v2/" + db;

    public API Api(int db, string user = "admin@example.com", string password = "secret") => new(new Uri(Url(db)), user, password);

    /// <summary>The arguments every run gives: the url and the sample's user with Manage Data.</summary>
    public string[] Args(int db, params string[] more) => [Url(db), "-user=admin@example.com", "-password=secret", .. more];

    public void Dispose() => app.StopAsync().Wait();

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "LanlaNia.slnx"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }
}

public static class Programs
{
    /// <summary>The output folder of a program project, built in the configuration of the tests.</summary>
    public static string Folder(string program) => Path.Combine(StandIn.Root, "src", program, "bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))), "net10.0");

    /// <summary>Runs talvofen or ralrorix as a process, as a user does; returns its exit code and output.</summary>
    public static (int Code, string Output) Run(string program, string workDir, string[] args, string folder = null)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(folder ?? Folder(program), program + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["LC_ALL"] = "C.UTF-8";
        start.Environment["TZ"] = "UTC";
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, output.Result + errors.Result);
    }

    public static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanlania-tests", Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Calls a private static method of the library.</summary>
    public static object Call(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
}
