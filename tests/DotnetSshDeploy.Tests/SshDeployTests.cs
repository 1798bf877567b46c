/*
 * Exercises the tool end to end. Each test builds a fresh project folder under the fixture's
 * temporary folder and writes a sshDeploy.json whose profiles point at the local sshd. It then
 * calls Run, which executes the tool with the console streams and working folder redirected, and
 * checks the exit code, the output and the remote folder. Profile creates a remote target folder
 * and returns one profile's JSON, which WriteConfig wraps in a profiles object. Parallel test runs
 * are turned off because Run swaps process-wide state: Console.Out, Console.Error and the current
 * directory.
 */
using DotnetSshDeploy.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DotnetSshDeploy.Tests;

/// <summary>
/// Runs the tool as Program.Main does, against the local sshd of <see cref="SshServerFixture"/>.
/// </summary>
public class SshDeployTests(SshServerFixture server) : IClassFixture<SshServerFixture>
{
    [Theory]
    [InlineData("--help")]
    [InlineData("-h")]
    public void HelpPrintsUsageWithoutConfiguration(string option)
    {
        // The new folder has no configuration file, so a zero exit code shows that help needs
        // none.
        var (code, output, _) = Run(NewFolder(), option);

        Assert.Equal(0, code);
        Assert.StartsWith("Usage: dotnet ssh-deploy [options] [profile]", output);
        Assert.Contains("-D, --delete", output);
    }

    [Theory]
    [InlineData("Conflicting options: -K/--keep and -D/--delete cannot be used together.", "-K", "--delete")]
    [InlineData("Unknown option: --bogus", "--bogus")]
    [InlineData("Too many arguments: two", "one", "two")]
    [InlineData("Missing value after last option.", "-c")]
    public void BadCommandLinesFail(string message, params string[] args)
    {
        // Each case must fail with exit code 1 and exactly the given message on standard error;
        // Trim drops the trailing newline.
        var (code, _, error) = Run(NewFolder(), args);

        Assert.Equal(1, code);
        Assert.Equal(message, error.Trim());
    }

    [Fact]
    public void ConfigurationIsFoundOrReported()
    {
        var folder = NewFolder();
        // With -c the named file must exist; without it, the new folder has no configuration file
        // yet.
        Assert.Contains("Configuration file not found: missing.json", Run(folder, "-c", "missing.json").Error);
        Assert.Contains("No configuration file found.", Run(folder).Error);

        // A configuration under Properties is found without -c, because the next run gets as far
        // as looking up the profile.
        Directory.CreateDirectory(Path.Combine(folder, "Properties"));
        File.WriteAllText(Path.Combine(folder, "Properties", "sshDeploy.json"), """{ "profiles": { "x": {} } }""");
        Assert.Contains("Profile 'y' not found in configuration.", Run(folder, "y").Error);

        // A malformed sshDeploy.json in the folder itself is read ahead of the Properties copy, so
        // its parse error is reported rather than a profile error.
        File.WriteAllText(Path.Combine(folder, "sshDeploy.json"), "{ profiles: ");
        var (code, _, error) = Run(folder);
        Assert.Equal(1, code);
        Assert.Contains("Failed to parse configuration file: sshDeploy.json", error);
    }

    [Fact]
    public void ProfileIsChosenByNameDefaultOrAlone()
    {
        var folder = NewFolder();
        // Profile two is marked default, so a run without a name must pick it; the output must
        // contain a colon followed by the chosen remote path.
        WriteConfig(folder, $$"""{ "one": {{Profile(folder, "one")}}, "two": {{Profile(folder, "two", "\"isDefault\": true")}} }""");
        Assert.Contains($":{folder}/one", Run(folder, "one").Output);
        Assert.Contains($":{folder}/two", Run(folder).Output);
        // An unknown name fails even though a default profile exists.
        var (code, _, error) = Run(folder, "x");
        Assert.Equal(1, code);
        Assert.Equal("Profile 'x' not found in configuration.", error.Trim());

        // A lone profile without the default flag is used when no name is given.
        WriteConfig(folder, $$"""{ "one": {{Profile(folder, "one")}} }""");
        Assert.Contains($":{folder}/one", Run(folder).Output);
    }

    [Fact]
    public void DeployUploadsNewAndChangedFiles()
    {
        var folder = NewFolder();
        // Files matching *.log are left out of the upload, so debug.log must not reach the remote.
        WriteConfig(folder, $$"""{ "Local": {{Profile(folder, "remote", "\"ignoredLocalFiles\": [\"*.log\"]")}} }""");
        File.WriteAllText(Path.Combine(folder, "local", "debug.log"), "ignored");
        var remote = Path.Combine(folder, "remote");

        Assert.Equal(0, Run(folder).Code);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(remote, "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(remote, "sub", "b.txt")));
        // The top level must hold only a.txt and the folder sub, so the ignored debug.log is
        // absent.
        Assert.Equal(["a.txt"], Directory.GetFiles(remote).Select(Path.GetFileName));
        Assert.Equal(["sub"], Directory.GetDirectories(remote).Select(Path.GetFileName));

        // A second run with nothing changed must report that nothing needs uploading.
        Assert.Contains("Remote files are up-to-date.", Run(folder).Output);

        // Changing one file's content must make the next run upload it again.
        File.WriteAllText(Path.Combine(folder, "local", "sub", "b.txt"), "beta 2");
        Assert.Equal(0, Run(folder).Code);
        Assert.Equal("beta 2", File.ReadAllText(Path.Combine(remote, "sub", "b.txt")));
    }

    [Fact]
    public void RemoteOnlyFilesAreKeptOrDeleted()
    {
        var folder = NewFolder();
        // Remote files matching *.keep are ignored, so they are neither reported nor deleted.
        WriteConfig(folder, $$"""{ "Local": {{Profile(folder, "remote", "\"ignoredRemoteFiles\": [\"*.keep\"]")}} }""");
        var remote = Path.Combine(folder, "remote");
        // Seeds remote-only content: a folder old holding deep/c.txt, a file old.txt, and the
        // ignored data.keep.
        Directory.CreateDirectory(Path.Combine(remote, "old", "deep"));
        File.WriteAllText(Path.Combine(remote, "old", "deep", "c.txt"), "c");
        File.WriteAllText(Path.Combine(remote, "old.txt"), "old");
        File.WriteAllText(Path.Combine(remote, "data.keep"), "data");

        var (code, output, _) = Run(folder, "-K");
        Assert.Equal(0, code);
        Assert.Contains("File only exists on remote: old.txt", output);
        // old/ counts 2 entries, the subfolder deep and the file c.txt inside it, so the count
        // includes nested items.
        Assert.Contains("Directory with 2 entries only exists on remote: old/", output);
        Assert.DoesNotContain("data.keep", output);
        // -K keeps remote-only items, so the nested file survives.
        Assert.True(File.Exists(Path.Combine(remote, "old", "deep", "c.txt")));

        // -D deletes remote-only items; afterwards only the uploaded a.txt and the ignored
        // data.keep remain at the top level.
        Assert.Equal(0, Run(folder, "-D").Code);
        Assert.False(Directory.Exists(Path.Combine(remote, "old")));
        Assert.Equal(["a.txt", "data.keep"], Directory.GetFiles(remote).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void ProfileCommandsRunInOrderAndFailuresStopTheRun()
    {
        var folder = NewFolder();
        var log = Path.Combine(folder, "commands.log");
        // Each command appends its stage name to the log. The post-install one writes only if
        // sub/b.txt is already in the remote folder, which shows it runs after the files are in
        // place.
        var commands = $$"""
            "commands": { "preUpload": ["echo preUpload >> {{log}}"], "preInstall": ["echo preInstall >> {{log}}"],
              "postInstall": ["test -f {{folder}}/remote/sub/b.txt && echo postInstall >> {{log}}"] }
            """;
        WriteConfig(folder, $$"""{ "Local": {{Profile(folder, "remote", commands)}} }""");

        Assert.Equal(0, Run(folder).Code);
        Assert.Equal(["preUpload", "preInstall", "postInstall"], File.ReadAllLines(log));

        // The command false exits with a nonzero status, so the run must stop with exit code 1 and
        // name the failed command.
        WriteConfig(folder, $$"""{ "Local": {{Profile(folder, "other", "\"commands\": { \"postInstall\": [\"false\"] }")}} }""");
        var (code, _, error) = Run(folder);
        Assert.Equal(1, code);
        Assert.Contains("post-install command failed: false", error);
    }

    [Fact]
    public void ConnectionFailureIsReported()
    {
        var folder = NewFolder();
        // Swaps the fixture's port for one that nothing listens on, so every connection attempt
        // fails.
        var profile = Profile(folder, "remote").Replace($"\"port\": {server.Port}", $"\"port\": {SshServerFixture.FreePort()}");
        WriteConfig(folder, $$"""{ "Local": {{profile}} }""");

        var (code, _, error) = Run(folder);

        Assert.Equal(1, code);
        Assert.Contains("Failed to connect to 127.0.0.1 after multiple attempts, giving up.", error);
    }

    [Fact]
    public void SavedConfigurationKeepsProfileNames()
    {
        // This resolver camel-cases dictionary keys too, so Local would become local; the check
        // shows that ProfileDictionary keeps keys as written.
        var settings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
        var configuration = JsonConvert.DeserializeObject<DeploymentConfiguration>("""{ "profiles": { "Local": {} } }""", settings);

        var json = JsonConvert.SerializeObject(configuration, settings);

        Assert.Contains("\"Local\"", json);
    }

    /// <summary>
    /// Runs the tool in the given folder and returns its exit code and what it wrote.
    /// </summary>
    private static (int Code, string Output, string Error) Run(string folder, params string[] args)
    {
        // Saves the streams and folder so that the finally block can restore them even when
        // Execute throws.
        var (oldOut, oldError, oldFolder) = (Console.Out, Console.Error, Environment.CurrentDirectory);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        // Making the project folder current lets the tool find sshDeploy.json without -c.
        Environment.CurrentDirectory = folder;
        try
        {
            // Execute's return value is the exit code; the captured text is read only after it
            // returns.
            return (new SshDeploy().Execute(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            Environment.CurrentDirectory = oldFolder;
        }
    }

    /// <summary>
    /// Makes a project folder with a local tree of two files, one in a subfolder.
    /// </summary>
    private string NewFolder()
    {
        // A GUID-named folder keeps each test's files apart, and the fixture's Dispose deletes
        // them with its folder.
        var folder = Directory.CreateDirectory(Path.Combine(server.Folder, Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "local", "sub"));
        File.WriteAllText(Path.Combine(folder, "local", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(folder, "local", "sub", "b.txt"), "beta");
        return folder;
    }

    /// <summary>
    /// Returns a profile that deploys the folder's local tree to a new remote folder on the local sshd.
    /// </summary>
    private string Profile(string folder, string remote, string extra = "")
    {
        // The remote target is created first; remotePath is an absolute path on this machine
        // because sshd runs locally.
        Directory.CreateDirectory(Path.Combine(folder, remote));
        // A non-empty extra is appended after a comma as further JSON properties, while the
        // default empty string adds nothing.
        return $$"""
            { "hostName": "127.0.0.1", "port": {{server.Port}}, "userName": "{{Environment.UserName}}",
              "keyFileName": "{{server.KeyFileName}}", "localPath": "local", "remotePath": "{{folder}}/{{remote}}"{{(extra == "" ? "" : ", " + extra)}} }
            """;
    }

    /// <summary>
    /// Writes the profile entries, wrapped in a profiles object, to sshDeploy.json in the project
    /// folder, replacing any earlier file.
    /// </summary>
    private static void WriteConfig(string folder, string profiles)
    {
        File.WriteAllText(Path.Combine(folder, "sshDeploy.json"), $$"""{ "profiles": {{profiles}} }""");
    }
}
