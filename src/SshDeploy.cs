/*
 * Deploys a local directory tree to a remote directory over SFTP and SSH, driven by a profile from
 * a JSON configuration file. ExecuteInternal runs a fixed sequence: parse arguments, load the
 * configuration and profile, scan the local and remote trees, compute the delta, and settle
 * remote-only entries by prompt or by -K/-D. It then runs pre-upload commands, uploads into a
 * temporary remote directory, runs pre-install commands, deletes the chosen entries, copies the
 * temporary tree over the remote root and runs post-install commands. Each step reads instance
 * fields set by earlier ones, so the order matters. Parallel scan, upload and delete work is
 * bounded by the -P value and shares lists and counters under locks.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using DotnetSshDeploy.Configuration;
using DotnetSshDeploy.Exceptions;
using DotnetSshDeploy.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Renci.SshNet;

namespace DotnetSshDeploy;

/// <summary>
/// Represents the main class for deploying files to a remote server using SSH.
/// </summary>
internal class SshDeploy
{
    /// <summary>
    /// Besides writing output, this instance is the lock object shared by upload worker threads and
    /// the progress loop, guarding both the byte counters and console writes.
    /// </summary>
    private readonly ConsoleHelper _console = new();
    /// <summary>
    /// Used both to read and to rewrite the configuration file: camel-case property names,
    /// indentation and invariant culture, and on save any property holding null or its type's
    /// default value is left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerSettings _jsonSettings = new()
    {
        Formatting = Formatting.Indented,
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore,
        Culture = CultureInfo.InvariantCulture,
    };
    /// <summary>
    /// Compiled regexes keyed by the glob pattern text they were built from; static and concurrent,
    /// so every instance and thread reuses a pattern's regex after its first use.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> _ignoredFileRegex = [];

    /// <summary>
    /// Flags set by ParseArgs; Verbose clears Quiet once parsing ends.
    /// </summary>
    private CommandLineParams _cmdParams = CommandLineParams.None;
    /// <summary>
    /// Null means remote-only entries are asked about interactively; -K or -D sets Keep or Delete,
    /// and setting it twice in one parse is an error.
    /// </summary>
    private NonInteractiveHandling? _nonInteractiveHandling = null;
    /// <summary>
    /// After LoadConfiguration this holds the path actually used; relative local paths are resolved
    /// against its directory, and SaveProfile writes back to it.
    /// </summary>
    private string? _configFileName = null;
    /// <summary>
    /// First positional argument; when absent, LoadProfile fills it from the configuration.
    /// </summary>
    private string? _profileName = null;
    /// <summary>
    /// Set when a remote entry is added to the ignore list, which makes ExecuteInternal write the
    /// configuration back.
    /// </summary>
    private bool _profileChanged;
    /// <summary>
    /// Upper bound on the tasks a single loop keeps running at once when scanning remote
    /// directories, uploading or deleting; set by -P.
    /// </summary>
    private int _parallelism = 1;

    private DeploymentConfiguration? _configuration = null;
    private DeploymentProfile? _activeProfile = null;
    /// <summary>
    /// Entries are named by paths relative to the profile root with '/' separators; directory names
    /// end in '/', and directory entries carry no size or timestamp.
    /// </summary>
    private readonly List<FileEntry> _localFiles = [];
    /// <summary>
    /// Filled by concurrent scan tasks, so every Add locks on the list itself.
    /// </summary>
    private readonly List<FileEntry> _remoteFiles = [];
    /// <summary>
    /// Delta lists rebuilt by PrepareDeltaLists from the two sorted scans; _filesToUpload holds the
    /// local-only entries followed by the modified files.
    /// </summary>
    private List<FileEntry> _localOnlyFiles = [];
    private List<FileEntry> _remoteOnlyFiles = [];
    private List<FileEntry> _localModifiedFiles = [];
    private List<FileEntry> _filesToUpload = [];
    /// <summary>
    /// Filled by HandleRemoteOnlyFiles from remote-only entries, either by the user's choice or
    /// because a parent directory is already queued.
    /// </summary>
    private readonly List<FileEntry> _filesToDelete = [];
    /// <summary>
    /// Built once from the profile and shared by the SFTP client and the SSH command client.
    /// </summary>
    private ConnectionInfo? _connectionInfo;
    /// <summary>
    /// Name of the per-run upload directory, relative to the remote working directory; set by
    /// UploadFiles and read by CreatePathDirectories, UploadFile and CopyUploadedFiles.
    /// </summary>
    private string? _tempUploadDir;
    /// <summary>
    /// Progress state: total bytes in the upload list, bytes transferred so far (updated by worker
    /// threads under the _console lock), and the start time for the elapsed display.
    /// </summary>
    private long _uploadTotalSize;
    private long _uploadCurrentSize;
    private DateTime _uploadStartTime;

    /// <summary>
    /// Executes the deployment process.
    /// </summary>
    /// <param name="args">The command-line arguments.</param>
    /// <returns>The exit code of the deployment process.</returns>
    public int Execute(string[] args)
    {
        // Turns every failure into exit code 1: SshDeployException messages are printed as
        // written, while other exceptions show details only if ParseArgs had already set Verbose
        // when they were thrown.
        try
        {
            // Exit codes from the steps: 0 for success, help or nothing to do, 2 when a prompt was
            // cancelled.
            return ExecuteInternal(args);
        }
        catch (SshDeployException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        catch (Exception ex)
        {
            if (_cmdParams.HasFlag(CommandLineParams.Verbose))
            {
                Console.Error.WriteLine($"Unexpected error: {ex}");
                Console.Error.WriteLine(ex.StackTrace);
            }
            else
            {
                Console.Error.WriteLine("An unexpected error occurred.");
            }

            return 1;
        }
    }

    /// <summary>
    /// Executes the deployment process.
    /// </summary>
    /// <param name="args">The command-line arguments.</param>
    /// <returns>The exit code of the deployment process.</returns>
    /// <exception cref="SshDeployException"></exception>
    public virtual int ExecuteInternal(string[] args)
    {
        // Start time for the total duration printed at the end.
        var start = DateTime.UtcNow;

        // Parse the arguments
        ParseArgs(args);
        // Help is handled before any configuration is read, so it works without a configuration
        // file.
        if (_cmdParams.HasFlag(CommandLineParams.Help))
        {
            PrintHelp();
            return 0;
        }

        // Read the configuration file
        LoadConfiguration();
        // Each step needs the previous one: the profile comes from the loaded configuration, and
        // both the connection info and the local scan need the profile.
        LoadProfile();
        InitializeConnection();

        // Scan local files
        ScanForLocalFiles();

        if (!_cmdParams.HasFlag(CommandLineParams.Quiet))
        {
            _console.WriteLine($"Deploying to {_activeProfile!.UserName}@{_activeProfile.HostName}:{_activeProfile.RemotePath}");
        }

        using SshClient sshClient = new(_connectionInfo);
        using SftpClient sftpClient = new(_connectionInfo);

        // Only the SFTP client connects here; the SSH client is connected by RunSshCommands the
        // first time it has commands to run.
        Connect(sftpClient);
        // From here the SFTP working directory is the remote root, and the remote scan, uploads
        // and deletions use paths relative to it.
        ChangeRemoteDirectory(sftpClient);

        // Scan remote files
        ScanForRemoteFiles(sftpClient);

        // Prepare file lists
        PrepareDeltaLists();

        // Cancelling returns before anything on the remote side changes and before any ignore-list
        // additions from this run are saved.
        if (!HandleRemoteOnlyFiles())
        {
            // User cancelled the operation
            return 2;
        }

        // Saved before the up-to-date check so 'keep always' choices persist even when nothing is
        // deployed; a failed save only warns.
        if (_profileChanged && !SaveProfile())
        {
            Console.Error.WriteLine("Warning: Failed to save profile changes.");
        }

        // With nothing to upload or delete, no commands run at all. Otherwise the steps below keep
        // this order: files are uploaded into a temporary directory, so the live tree changes only
        // after the pre-install commands, when remote-only entries are deleted and the temporary
        // tree is copied over the remote root, followed by the post-install commands.
        if (_filesToUpload.Count == 0 && _filesToDelete.Count == 0)
        {
            if (!_cmdParams.HasFlag(CommandLineParams.Quiet))
            {
                _console.WriteLine("Remote files are up-to-date.");
            }

            return 0;
        }

        // Run pre-upload SSH commands
        RunSshCommands(sshClient, "pre-upload", _activeProfile!.Commands.PreUpload);

        // Upload files
        UploadFiles(sftpClient);

        // Run pre-install SSH commands
        RunSshCommands(sshClient, "pre-install", _activeProfile.Commands.PreInstall);

        // Delete files
        DeleteFiles(sftpClient);

        // Copy uploaded files
        CopyUploadedFiles(sshClient);

        // Run post-install SSH commands
        RunSshCommands(sshClient, "post-install", _activeProfile.Commands.PostInstall);

        // Reached only when every step above succeeded, since each of them throws on failure.
        if (!_cmdParams.HasFlag(CommandLineParams.Quiet))
        {
            _console.WriteLine($"Finished in {(DateTime.UtcNow - start).TotalSeconds:N2} seconds.");
        }

        return 0;
    }

    /// <summary>
    /// Parses the command line arguments and initializes the corresponding fields.
    /// </summary>
    /// <param name="args">The command line arguments.</param>
    private void ParseArgs(string[] args)
    {
        // Cleared by a bare '--'; after that, arguments starting with '-' are taken as the profile
        // name.
        bool parseOptions = true;
        // Pending setter for an option that takes a value; the next argument is handed to it
        // whatever it looks like, so '-c -q' sets the configuration file to '-q'.
        Action<string>? paramParser = null;
        foreach (var arg in args)
        {
            if (paramParser is not null)
            {
                paramParser(arg);
                paramParser = null;
                continue;
            }

            // A '--' that is the value of a pending option is consumed above and does not end
            // option parsing.
            if (arg == "--")
            {
                parseOptions = false;
                continue;
            }

            // Long options are tested first, because every '--' argument also starts with '-'.
            if (parseOptions && arg.StartsWith("--"))
            {
                switch (arg[2..])
                {
                    case "help":
                        _cmdParams |= CommandLineParams.Help;
                        break;
                    case "config":
                        paramParser = str => _configFileName = str;
                        break;
                    case "no-progress":
                        _cmdParams |= CommandLineParams.HideProgress;
                        break;
                    case "quiet":
                        _cmdParams |= CommandLineParams.Quiet;
                        break;
                    case "parallel":
                        // int.Parse throws FormatException on non-numeric text, which is not an
                        // SshDeployException and so reaches the generic handler in Execute.
                        paramParser = str => _parallelism = int.Parse(str);
                        break;
                    case "verbose":
                        _cmdParams |= CommandLineParams.Verbose;
                        break;
                    case "keep":
                        // Any second keep or delete option throws, including the same one given
                        // twice, such as '-K -K'.
                        if (_nonInteractiveHandling.HasValue)
                        {
                            throw new SshDeployException("Conflicting options: -K/--keep and -D/--delete cannot be used together.");
                        }

                        _nonInteractiveHandling = NonInteractiveHandling.Keep;
                        break;
                    case "delete":
                        if (_nonInteractiveHandling.HasValue)
                        {
                            throw new SshDeployException("Conflicting options: -K/--keep and -D/--delete cannot be used together.");
                        }

                        _nonInteractiveHandling = NonInteractiveHandling.Delete;
                        break;
                    default:
                        throw new SshDeployException("Unknown option: " + arg);
                }

                continue;
            }

            // A lone '-' leaves an empty key and falls through to the unknown-option branch.
            if (parseOptions && arg.StartsWith("-"))
            {
                switch (arg[1..])
                {
                    // -? is an extra alias for help.
                    case "h" or "?":
                        _cmdParams |= CommandLineParams.Help;
                        break;
                    case "c":
                        paramParser = str => _configFileName = str;
                        break;
                    case "np":
                        _cmdParams |= CommandLineParams.HideProgress;
                        break;
                    case "q":
                        _cmdParams |= CommandLineParams.Quiet;
                        break;
                    case "P":
                        paramParser = str => _parallelism = int.Parse(str);
                        break;
                    case "v":
                        _cmdParams |= CommandLineParams.Verbose;
                        break;
                    case "K":
                        if (_nonInteractiveHandling.HasValue)
                        {
                            throw new SshDeployException("Conflicting options: -K/--keep and -D/--delete cannot be used together.");
                        }

                        _nonInteractiveHandling = NonInteractiveHandling.Keep;
                        break;
                    case "D":
                        if (_nonInteractiveHandling.HasValue)
                        {
                            throw new SshDeployException("Conflicting options: -K/--keep and -D/--delete cannot be used together.");
                        }

                        _nonInteractiveHandling = NonInteractiveHandling.Delete;
                        break;
                    default:
                        throw new SshDeployException("Unknown option: " + arg);
                }

                continue;
            }

            // Only one positional argument is allowed; it becomes the profile name, and a second
            // one is rejected.
            if (string.IsNullOrWhiteSpace(_profileName))
            {
                _profileName = arg;
            }
            else
            {
                throw new SshDeployException("Too many arguments: " + arg);
            }
        }

        // An option that takes a value but comes last, such as a trailing '-P', is reported here
        // rather than being silently ignored.
        if (paramParser != null)
        {
            throw new SshDeployException("Missing value after last option.");
        }

        // Applied after the loop, so verbose wins over quiet whatever their order on the command
        // line.
        if (_cmdParams.HasFlag(CommandLineParams.Verbose))
        {
            _cmdParams &= ~CommandLineParams.Quiet;
        }
    }

    /// <summary>
    /// Prints the help message for the application.
    /// </summary>
    private void PrintHelp()
    {
        // Lists the options ParseArgs accepts; -? is accepted too but is not shown.
        _console.WriteLine("Usage: dotnet ssh-deploy [options] [profile]");
        _console.WriteLine("");
        _console.WriteLine("Options:");
        _console.WriteLine("  -h, --help          Show this help message and exit.");
        _console.WriteLine("  -c, --config <file> Specify the configuration file to use.");
        _console.WriteLine("  -np, --no-progress  Disable progress output.");
        _console.WriteLine("  -q, --quiet         Suppress all output except errors.");
        _console.WriteLine("  -P, --parallel <n>  Set the number of parallel connections for file transfers (default: 1).");
        _console.WriteLine("  -v, --verbose       Enable verbose output (overrides quiet mode).");
        _console.WriteLine("  -K, --keep          Keep unknown remote files (non-interactive mode).");
        _console.WriteLine("  -D, --delete        Delete unknown remote files (non-interactive mode).");
    }

    // Read the configuration file
    private void LoadConfiguration()
    {
        // An explicit path has %NAME% environment variables expanded and must exist. Otherwise the
        // current directory is searched for sshDeploy.json and then Properties/sshDeploy.json, and
        // the first one found wins.
        if (!string.IsNullOrWhiteSpace(_configFileName))
        {
            _configFileName = Environment.ExpandEnvironmentVariables(_configFileName);
            if (!File.Exists(_configFileName))
            {
                throw new SshDeployException("Configuration file not found: " + _configFileName);
            }
        }
        else
        {
            var filename = "sshDeploy.json";
            if (File.Exists(filename))
            {
                _configFileName = filename;
            }
            else
            {
                filename = Path.Combine("Properties", "sshDeploy.json");
                if (File.Exists(filename))
                {
                    _configFileName = filename;
                }
                else
                {
                    throw new SshDeployException("No configuration file found.");
                }
            }
        }

        if (_cmdParams.HasFlag(CommandLineParams.Verbose))
        {
            _console.WriteLine("- Using configuration file: " + _configFileName);
        }

        string json;
        try
        {
            // Reading and parsing are wrapped separately so the message says which stage failed;
            // both keep the original exception as the inner one.
            json = File.ReadAllText(_configFileName);
        }
        catch (Exception ex)
        {
            throw new SshDeployException("Failed to load configuration file: " + _configFileName + ". Error: " + ex.Message, ex);
        }

        try
        {
            _configuration = JsonConvert.DeserializeObject<DeploymentConfiguration>(json, _jsonSettings);
        }
        catch (Exception ex)
        {
            throw new SshDeployException("Failed to parse configuration file: " + _configFileName + ". Error: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Loads the profile from the configuration.
    /// </summary>
    private void LoadProfile()
    {
        // Profile resolution order: the name from the command line, then the one profile marked
        // IsDefault, then the sole profile if there is exactly one. When no profile is marked
        // default, SingleOrDefault yields a default pair whose Key is null; with more than one
        // marked, it throws InvalidOperationException.
        if (string.IsNullOrWhiteSpace(_profileName))
        {
            // Load the default profile
            _profileName = _configuration!.Profiles.SingleOrDefault(p => p.Value.IsDefault).Key;
        }

        // A single profile is used even when it is not marked default.
        if (string.IsNullOrWhiteSpace(_profileName) && _configuration!.Profiles.Count == 1)
        {
            // Load the only profile
            _profileName = _configuration.Profiles.Keys.First();
        }

        if (string.IsNullOrWhiteSpace(_profileName))
        {
            throw new SshDeployException("No profile specified and no default profile found in configuration.");
        }

        if (!_configuration!.Profiles.TryGetValue(_profileName, out _activeProfile))
        {
            throw new SshDeployException("Profile '" + _profileName + "' not found in configuration.");
        }

        // Guarantees Commands is non-null, so ExecuteInternal can read its command lists without
        // checks.
        _activeProfile!.Commands ??= new ProfileCommands();
    }

    /// <summary>
    /// Saves the current profile to the configuration file.
    /// </summary>
    /// <returns>True if the profile was successfully saved; otherwise, false.</returns>
    private bool SaveProfile(bool throwOnError = false)
    {
        // Writes back the whole configuration, not only the active profile. Serialization happens
        // first, so a failure there leaves the file untouched. The old file is then copied to a
        // .bak file, overwriting any earlier one, and that backup is deleted only after the new
        // text is written; if the write fails, the .bak copy remains. With throwOnError false,
        // each failure is printed and false is returned.
        if (_cmdParams.HasFlag(CommandLineParams.Verbose))
        {
            _console.WriteLine("- Saving configuration file: " + _configFileName);
        }

        string json;
        try
        {
            // Serialize the configuration to a JSON string
            json = JsonConvert.SerializeObject(_configuration, _jsonSettings);
        }
        catch (Exception ex)
        {
            var e = "Failed to serialize configuration file: " + _configFileName + ". Error: " + ex.Message;
            if (throwOnError)
            {
                throw new SshDeployException(e, ex);
            }

            Console.Error.WriteLine(e);
            return false;
        }

        try
        {
            // Create a backup of the file
            File.Copy(_configFileName!, _configFileName + ".bak", true);
        }
        catch (Exception ex)
        {
            var e = "Failed to create backup of configuration file: " + _configFileName + ". Error: " + ex.Message;
            if (throwOnError)
            {
                throw new SshDeployException(e, ex);
            }

            Console.Error.WriteLine(e);
            return false;
        }

        try
        {
            // Save the JSON string to the file
            File.WriteAllText(_configFileName!, json);
        }
        catch (Exception ex)
        {
            var e = "Failed to save configuration file: " + _configFileName + ". Error: " + ex.Message;
            if (throwOnError)
            {
                throw new SshDeployException(e, ex);
            }

            Console.Error.WriteLine(e);
            return false;
        }

        // Only a failed cleanup of the backup is tolerated: the method still returns true.
        try
        {
            // Delete the backup file
            File.Delete(_configFileName + ".bak");
        }
        catch (Exception ex)
        {
            // Log the error but do not throw an exception
            Console.Error.WriteLine("Failed to delete backup of configuration file: " + _configFileName + ". Error: " + ex.Message);
        }

        return true;
    }

    /// <summary>
    /// Initializes the connection info based on the provided server details.
    /// </summary>
    private void InitializeConnection()
    {
        // Create a connection info object
        var port = _activeProfile!.Port > 0 ? _activeProfile!.Port : 22; // Default to port 22 if not set
        // A port of 0 or below falls back to 22. A password method is added when a password is set
        // and a key method when a key file is set, and both can be present at once.
        List<AuthenticationMethod> authMethods = [];
        if (!string.IsNullOrWhiteSpace(_activeProfile.Password))
        {
            authMethods.Add(new PasswordAuthenticationMethod(_activeProfile.UserName, _activeProfile.Password));
        }
        if (!string.IsNullOrWhiteSpace(_activeProfile.KeyFileName))
        {
            // A blank passphrase loads the key file without one; the key file is read here, before
            // any connection attempt.
            var keyFile = string.IsNullOrWhiteSpace(_activeProfile.KeyFilePassphrase) ?
                new PrivateKeyFile(_activeProfile.KeyFileName) :
                new PrivateKeyFile(_activeProfile.KeyFileName, _activeProfile.KeyFilePassphrase);
            authMethods.Add(new PrivateKeyAuthenticationMethod(_activeProfile.UserName, keyFile));
        }

        _connectionInfo = new ConnectionInfo(_activeProfile.HostName, port, _activeProfile.UserName, authMethods.ToArray());
    }

    /// <summary>
    /// Tries up to ten times, one second apart, printing each failure to standard error; it serves
    /// both the SFTP and SSH clients through their common BaseClient type.
    /// </summary>
    private void Connect(BaseClient client)
    {
        var connectionAttempts = 10;
        // Post-decrement: the body runs for counter values 10 down to 1, ten attempts in all, and
        // the sleep also follows the last failure before the throw.
        while (connectionAttempts-- > 0)
        {
            try
            {
                // Attempt to connect to the SSH server
                client.Connect();

                if (_cmdParams.HasFlag(CommandLineParams.Verbose))
                {
                    _console.WriteLine("- " + client.GetType().Name + " connected to " + _activeProfile!.HostName);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed to connect to " + _activeProfile!.HostName + ": " + ex.Message);
                Thread.Sleep(1000);
                continue;
            }

            // Reached only after Connect returned without throwing.
            return;
        }
        throw new SshDeployException("Failed to connect to " + _activeProfile!.HostName + " after multiple attempts, giving up.");
    }

    private void ChangeRemoteDirectory(SftpClient client)
    {
        try
        {
            // Sets the SFTP working directory that later relative paths and ListDirectory calls
            // build on.
            client.ChangeDirectory(_activeProfile!.RemotePath);
        }
        catch (Exception ex)
        {
            throw new SshDeployException("Failed to change remote directory to " + _activeProfile!.RemotePath + ": " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Runs a collection of SSH commands on the specified SshClient.
    /// </summary>
    /// <param name="client">The SshClient to run the commands on.</param>
    /// <param name="commands">The collection of SSH commands to run.</param>
    /// <param name="name">The name of the command set.</param>
    private bool RunSshCommands(SshClient client, string name, IReadOnlyCollection<string>? commands, bool throwOnError = true, bool showName = true)
    {
        // Empty or missing lists return true without connecting, so the SSH client stays
        // unconnected when a profile defines no commands.
        if (commands is null || !commands.Any())
        {
            return true;
        }

        if (!client.IsConnected)
        {
            Connect(client);
        }

        // The header shows when showName is set and output is not quiet, or always in verbose
        // mode; the internal copy and delete calls pass showName false.
        if ((showName && !_cmdParams.HasFlag(CommandLineParams.Quiet)) ||
            _cmdParams.HasFlag(CommandLineParams.Verbose))
        {
            _console.WriteLine("Running " + name + " commands...");
        }

        foreach (var command in commands)
        {
            try
            {
                if (_cmdParams.HasFlag(CommandLineParams.Verbose))
                {
                    // The thread id prefix matches the format of the other verbose lines, some of
                    // which come from worker threads.
                    _console.WriteLine($"{Environment.CurrentManagedThreadId,2}> $ {command}");
                }

                // Each entry is executed as its own remote command, so shell state such as the
                // working directory does not carry from one entry to the next.
                var sshCommand = client.RunCommand(command);
                // Output is written only for failures or in verbose mode, and the command's
                // standard output also goes to standard error.
                if (sshCommand.ExitStatus != 0 || _cmdParams.HasFlag(CommandLineParams.Verbose))
                {
                    Console.Error.WriteLine(sshCommand.Result);
                    Console.Error.WriteLine(sshCommand.Error);
                }

                // The first non-zero exit status stops the remaining commands in the list.
                if (sshCommand.ExitStatus != 0)
                {
                    var e = name + " command failed: " + command;
                    if (throwOnError)
                    {
                        throw new SshDeployException(e);
                    }

                    Console.Error.WriteLine(e);
                    return false;
                }
            }
            catch (Exception ex) when (ex is not SshDeployException)
            {
                // The catch filter lets the SshDeployException thrown above pass unchanged; any
                // other exception, such as a lost connection, is wrapped or reported depending on
                // throwOnError.
                var e = name + " command execution failed: " + command;
                if (throwOnError)
                {
                    throw new SshDeployException(e, ex);
                }

                Console.Error.WriteLine(e);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Scans for local files in the specified relative path.
    /// </summary>
    /// <param name="relativePath">The relative path to scan for files.</param>
    private void ScanForLocalFiles(string relativePath = "")
    {
        if (_cmdParams.HasFlag(CommandLineParams.Verbose))
        {
            _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Scanning for local files in {relativePath}");
        }

        try
        {
            // Resolved again on every recursive call; relativePath uses '/' separators, which
            // Path.Combine keeps as part of the path.
            string localDir = Path.Combine(GetAbsolutePath(_activeProfile!.LocalPath), relativePath);

            // Add directories
            foreach (var dir in Directory.GetDirectories(localDir))
            {
                // TrimStart drops the leading slash left by the empty root path: '' + '/' + 'bin'
                // becomes 'bin', and inside it 'bin' + '/' + 'obj' stays 'bin/obj'.
                var relPath = (relativePath + "/" + Path.GetFileName(dir)).TrimStart('/');
                // Directories are tested with a trailing '/', so a pattern like 'obj/' matches the
                // directory; an ignored directory is not descended into, so nothing beneath it is
                // listed.
                if (IsIgnoredLocalFile(relPath + "/"))
                {
                    continue;
                }

                // The directory entry is added before recursing, so an empty directory still
                // appears and can be created remotely.
                _localFiles.Add(new FileEntry { Name = relPath + "/" });

                ScanForLocalFiles(relPath);
            }

            // Add files
            foreach (var file in Directory.GetFiles(localDir))
            {
                var relPath = (relativePath + "/" + Path.GetFileName(file)).TrimStart('/');
                if (IsIgnoredLocalFile(relPath))
                {
                    continue;
                }

                // Size and UTC write time are the values PrepareDeltaLists compares against the
                // remote listing.
                var fileInfo = new FileInfo(file);
                _localFiles.Add(new FileEntry
                {
                    Name = relPath,
                    Size = fileInfo.Length,
                    LastWriteTimeUtc = fileInfo.LastWriteTimeUtc
                });
            }
        }
        catch (Exception ex) when (ex is not SshDeployException)
        {
            // The filter lets an SshDeployException from a nested call pass through unwrapped, so
            // the message is not prefixed again at each level.
            throw new SshDeployException("Failed to scan for local files in " + _activeProfile!.LocalPath + ": " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Backslashes and forward slashes both become the platform separator, and %NAME% variables are
    /// expanded. A relative path is taken relative to the configuration file's directory rather
    /// than the current directory: with configuration Properties/sshDeploy.json and LocalPath
    /// ../publish, the result is the current directory's publish folder once GetFullPath collapses
    /// the '..'.
    /// </summary>
    private string GetAbsolutePath(string path)
    {
        // Normalize slashes to the directory separator char
        path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        path = Environment.ExpandEnvironmentVariables(path);

        if (!Path.IsPathRooted(path))
        {
            path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_configFileName!))!, path);
        }

        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Checks if a local file should be ignored based on the ignore list in the deployment profile.
    /// </summary>
    /// <param name="fileName">The name of the local file.</param>
    /// <returns>True if the file should be ignored, false otherwise.</returns>
    private bool IsIgnoredLocalFile(string fileName)
    {
        return IsIgnoredFile(fileName, _activeProfile!.IgnoredLocalFiles);
    }

    /// <summary>
    /// Scans the specified remote directory for files and adds them to the list of remote files.
    /// </summary>
    /// <param name="client">The SFTP client used to scan the remote directory.</param>
    /// <param name="relativePath">The relative path of the remote directory to scan.</param>
    private void ScanForRemoteFiles(SftpClient client, string relativePath = "")
    {
        if (_cmdParams.HasFlag(CommandLineParams.Verbose))
        {
            _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Scanning for remote files in {relativePath}");
        }

        try
        {
            // Each call has its own task list, so throttling applies per directory level: with -P
            // 2 the root can run two child scans, and each of those can run two more of its own.
            var tasks = new List<Task>();
            // ListDirectory returns '.' and '..' as entries, which are skipped below. Remote
            // entries are not matched against any ignore list here, so ignored remote directories
            // are still scanned.
            var files = client.ListDirectory(client.WorkingDirectory + "/" + relativePath).ToList();
            foreach (var file in files)
            {
                if (file.Name == "." || file.Name == "..")
                {
                    continue;
                }

                var relPath = (relativePath + "/" + file.Name).TrimStart('/');
                if (file.IsDirectory)
                {
                    lock (_remoteFiles)
                    {
                        _remoteFiles.Add(new FileEntry
                        {
                            Name = relPath + "/"
                        });
                    }

                    // WhenAny completes with whichever task finished, and that task is removed to
                    // free a slot; WhenAny does not rethrow the task's exception, so failures
                    // surface at WhenAll below.
                    while (tasks.Count >= _parallelism)
                    {
                        tasks.Remove(Task.WhenAny(tasks).GetAwaiter().GetResult());
                    }

                    // relPath is declared inside the loop, so each task captures its own value;
                    // all tasks share the one SFTP client.
                    tasks.Add(Task.Run(() => { ScanForRemoteFiles(client, relPath); }));
                }
                else
                {
                    lock (_remoteFiles)
                    {
                        _remoteFiles.Add(new FileEntry
                        {
                            Name = relPath,
                            Size = file.Length,
                            LastWriteTimeUtc = file.LastWriteTimeUtc,
                        });
                    }
                }
            }

            // GetResult rethrows the first failed task's exception directly rather than as an
            // AggregateException; that is an SshDeployException from the child call, so it passes
            // the filter unchanged.
            Task.WhenAll(tasks.ToArray()).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not SshDeployException)
        {
            throw new SshDeployException("Failed to scan for remote files in " + _activeProfile!.RemotePath + ": " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Handles files that only exist in the remote but not in the local profile.
    /// </summary>
    /// <returns>True if the files are successfully handled, false otherwise.</returns>
    private bool HandleRemoteOnlyFiles()
    {
        // Ignored entries are skipped. _remoteOnlyFiles is sorted by name, so a directory such as
        // 'logs/' is decided before the entries beneath it.
        foreach (var file in _remoteOnlyFiles.Where(f => !IsIgnoredRemoteFile(f.Name)))
        {
            // Once a directory is queued for deletion, everything under it is queued without
            // asking; if the directory was kept, the entries under it are asked about one by one.
            if (_filesToDelete.Any(f => f.Name.EndsWith("/") && file.Name.StartsWith(f.Name))) {
                _filesToDelete.Add(file);
                continue;
            }

            // Count files in subdirectories
            var subdirFilesCount= -1;
            // subdirFilesCount stays -1 for a file; for a directory it counts remote-only entries
            // at any depth beneath it. With 'logs/', 'logs/a', 'logs/old/' and 'logs/old/b' all
            // remote-only, 'logs/' gets 3.
            if (file.Name.EndsWith("/"))
            {
                subdirFilesCount = _remoteOnlyFiles.Count(f => f.Name.Length > file.Name.Length && f.Name.StartsWith(file.Name));
            }

            // A cancel stops processing immediately, and ExecuteInternal then exits with code 2.
            if (!HandleRemoteOnlyFile(file, subdirFilesCount))
            {
                return false;
            }
        }

        // The ignored list is computed only for verbose output.
        if (_cmdParams.HasFlag(CommandLineParams.Verbose))
        {
            var ignoredRemoteFiles = _remoteOnlyFiles.Where(f => IsIgnoredRemoteFile(f.Name)).ToList();
            if (ignoredRemoteFiles.Any())
            {
                _console.WriteLine($"- {ignoredRemoteFiles.Count} remote-only files are ignored:");
                foreach (var file in ignoredRemoteFiles)
                {
                    if (file.Name.EndsWith("/"))
                    {
                        _console.WriteLine("  - " + file.Name);
                    }
                    else
                    {
                        _console.WriteLine($"  - {file.Name} ({FormatSize(file.Size)})");
                    }
                }
            }

            _console.WriteLine($"- {_filesToDelete.Count} files to delete");
        }

        return true;
    }

    /// <summary>
    /// Handles a remote-only file by asking the user whether to delete, keep it once, or keep it always.
    /// </summary>
    /// <param name="file">The file to handle.</param>
    /// <returns>True if the file was handled successfully; otherwise, false.</returns>
    private bool HandleRemoteOnlyFile(FileEntry file, int subdirFilesCount)
    {
        // A negative count marks a plain file.
        if (subdirFilesCount < 0)
        {
            _console.WriteLine("File only exists on remote: " + file.Name);
        }
        else
        {
            _console.WriteLine($"Directory with {subdirFilesCount} entries only exists on remote: {file.Name}");
        }

        // In non-interactive mode the prompt and the chosen answer are still written, so the
        // output reads like an interactive run. Keep here means keep once: nothing is added to the
        // ignore list.
        switch (_nonInteractiveHandling)
        {
            case NonInteractiveHandling.Keep:
                Console.Write("(D)elete, (k)eep once, keep (a)lways, (c)ancel?");
                Console.WriteLine(" k");
                return true;
            case NonInteractiveHandling.Delete:
                Console.Write("(D)elete, (k)eep once, keep (a)lways, (c)ancel?");
                Console.WriteLine(" d");
                _filesToDelete.Add(file);
                return true;
        }

        // ReadKey(true) does not echo the key; any unmapped key, including Enter, prints a newline
        // and asks again.
        while (true)
        {
            Console.Write("(D)elete, (k)eep once, keep (a)lways, (c)ancel?");
            var key = Console.ReadKey(true);
            switch (key.Key)
            {
                case ConsoleKey.D:
                    Console.WriteLine(" d");
                    _filesToDelete.Add(file);
                    return true;
                case ConsoleKey.K:
                    Console.WriteLine(" k");
                    return true;
                case ConsoleKey.A:
                    Console.WriteLine(" a");
                    // Append to the ignore list
                    _activeProfile!.IgnoredRemoteFiles ??= [];
                    // The entry's own name becomes an ignore pattern, so a name without '*' or '?'
                    // matches only that exact path. For a directory name ending in '/', it matches
                    // the directory entry but not the entries beneath it.
                    _activeProfile.IgnoredRemoteFiles.Add(file.Name);
                    // Triggers the configuration save in ExecuteInternal.
                    _profileChanged = true;
                    return true;
                // Escape and C both cancel the whole run.
                case ConsoleKey.Escape:
                case ConsoleKey.C:
                    Console.WriteLine(" c");
                    return false;
            }
            Console.WriteLine();
        }
    }

    /// <summary>
    /// Uploads files to the specified SFTP client.
    /// </summary>
    /// <param name="client">The SFTP client.</param>
    private void UploadFiles(SftpClient client)
    {
        if (!_filesToUpload.Any())
        {
            return;
        }

        // The temporary directory is named from the current time in milliseconds and lives under
        // the remote working directory. Everything from this run is written beneath it, so the
        // live tree is not touched during the transfer.
        _tempUploadDir = $"__ssh-deploy_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        // Directory entries carry no size, so the total counts file bytes only.
        _uploadTotalSize = _filesToUpload.Sum(f => f.Size);
        if (!_cmdParams.HasFlag(CommandLineParams.Quiet))
        {
            _console.WriteLine($"Uploading {_filesToUpload.Count} files ({FormatSize(_uploadTotalSize)}) to {_tempUploadDir}");
        }

        // Remembers remote directories already created in this run, so shared prefixes are created
        // once. It is used only on this loop's thread, and a file's directories exist before its
        // upload task is queued.
        var createdDirectories = new HashSet<string>();
        var localPath = GetAbsolutePath(_activeProfile!.LocalPath);

        // The counters are reset before the progress task starts reading them.
        _uploadStartTime = DateTime.UtcNow;
        _uploadCurrentSize = 0;
        using var progressCts = new CancellationTokenSource();
        var progressTask = Task.Run(() => ShowUploadProgress(progressCts.Token));
        try
        {
            var tasks = new List<Task>();
            foreach (var file in _filesToUpload)
            {
                try
                {
                    // Also runs for directory entries, so empty local-only directories are created
                    // under the temporary directory; those entries then skip the upload.
                    CreatePathDirectories(client, file, createdDirectories);

                    if (file.Name.EndsWith("/"))
                    {
                        continue;
                    }

                    // Waits for a running upload to finish before queuing more than the -P limit.
                    while (tasks.Count >= _parallelism)
                    {
                        tasks.Remove(Task.WhenAny(tasks).GetAwaiter().GetResult());
                    }

                    tasks.Add(Task.Run(() =>
                    {
                        try
                        {
                            UploadFile(client, file, localPath);
                        }
                        catch (Exception ex)
                        {
                            // Wraps failures inside the task with the file name; WhenAll below
                            // rethrows the first of them.
                            throw new SshDeployException("Failed to upload file " + file.Name + ": " + ex.Message, ex);
                        }
                    }));
                }
                catch (Exception ex) when (ex is not SshDeployException)
                {
                    // Catches directory-creation failures on this thread; the filter keeps an
                    // already wrapped SshDeployException unchanged.
                    throw new SshDeployException("Failed to upload file " + file.Name + ": " + ex.Message, ex);
                }
            }

            Task.WhenAll(tasks.ToArray()).GetAwaiter().GetResult();
        }
        finally
        {
            // Runs even when an upload fails, so the progress loop stops and clears its line
            // before the exception leaves this method.
            progressCts.Cancel();
            progressTask.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Uploads a file to the specified SFTP client.
    /// </summary>
    /// <param name="client">The SFTP client.</param>
    /// <param name="file">The file entry to upload.</param>
    /// <param name="localPath">The local path of the file.</param>
    private void UploadFile(SftpClient client, FileEntry file, string localPath)
    {
        if (_cmdParams.HasFlag(CommandLineParams.Verbose))
        {
            // Console writes from worker threads take the same lock as the progress loop so that
            // lines do not interleave.
            lock (_console)
            {
                _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Uploading file: {file.Name} ({FormatSize(file.Size)})");
            }
        }
        // Bytes of this file already added to the shared counter. The callback reports the
        // cumulative offset, so each call swaps the old contribution for the new one: offsets
        // 32768 then 65536 add 32768 and then another 32768.
        var lastUploadedSize = 0L;
        var remoteFilePath = _tempUploadDir + "/" + file.Name;
        // The name uses '/' separators, which Path.Combine keeps within the local path.
        using (var fileStream = File.OpenRead(Path.Combine(localPath, file.Name)))
        {
            // Written to the same relative path under the temporary directory.
            client.UploadFile(fileStream, remoteFilePath, offset =>
            {
                lock (_console)
                {
                    _uploadCurrentSize -= lastUploadedSize;
                    _uploadCurrentSize += lastUploadedSize = (long)offset;
                }
            });
        }

        // The remote write time is set to the local one, so the next run's comparison, which
        // allows 2 seconds of difference, sees the file as unchanged; UpdateStatus sends the
        // changed attributes to the server.
        var uploadedFile = client.Get(remoteFilePath);
        uploadedFile.LastWriteTimeUtc = file.LastWriteTimeUtc;
        uploadedFile.UpdateStatus();

        // Replaces the last reported offset with the file's size, so the counter ends on the
        // listed sizes even if the callback never reported the final offset.
        lock (_console)
        {
            _uploadCurrentSize -= lastUploadedSize;
            _uploadCurrentSize += file.Size;
        }
    }

    /// <summary>
    /// Creates the path directories for the given file in the remote SFTP client.
    /// </summary>
    /// <param name="client">The remote SFTP client.</param>
    /// <param name="file">The file entry.</param>
    /// <param name="createdDirectories">The directories that have already been created.</param>
    private void CreatePathDirectories(SftpClient client, FileEntry file, HashSet<string> createdDirectories)
    {
        // Every path prefix except the last part is created. With temporary directory T and file
        // 'a/b/c.txt', the parts are T, a, b and c.txt, and the directories T, T/a and T/a/b are
        // created; for a directory entry 'a/', the trailing empty part is dropped, giving T and
        // T/a.
        var pathParts = (_tempUploadDir + "/" + file.Name).Split('/');
        for (var i = 1; i < pathParts.Length; i++)
        {
            var pathToCreate = string.Join("/", pathParts.Take(i));
            if (!createdDirectories.Contains(pathToCreate))
            {
                if (_cmdParams.HasFlag(CommandLineParams.Verbose))
                {
                    lock (_console)
                    {
                        _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Creating remote directory: {pathToCreate}");
                    }
                }
                // The set is the only check against creating a directory twice; no existence test
                // is made on the server.
                client.CreateDirectory(pathToCreate);

                createdDirectories.Add(pathToCreate);
            }
        }
    }

    /// <summary>
    /// Deletes files in the specified SFTP client.
    /// </summary>
    /// <param name="client">The SFTP client.</param>
    private void DeleteFiles(SftpClient client)
    {
        if (!_filesToDelete.Any())
        {
            return;
        }

        if (!_cmdParams.HasFlag(CommandLineParams.Quiet))
        {
            _console.WriteLine($"Deleting {_filesToDelete.Count} files ({FormatSize(_filesToDelete.Sum(f => f.Size))})");
        }

        // Entries are grouped by depth and processed deepest first, and each group finishes before
        // the next one starts, so a directory's remote-only contents are gone before the directory
        // itself is removed. 'logs/old/b' (depth 2) goes before 'logs/old/' and 'logs/a' (depth
        // 1), which go before 'logs/' (depth 0).
        foreach (var group in _filesToDelete.GroupBy(f => GetPathDepth(f.Name)).OrderByDescending(g => g.Key))
        {
            var tasks = new List<Task>();
            foreach (var file in group)
            {
                try
                {
                    if (_cmdParams.HasFlag(CommandLineParams.Verbose))
                    {
                        if (file.Name.EndsWith("/"))
                        {
                            _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Deleting directory: {file.Name}");
                        }
                        else
                        {
                            _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Deleting file: {file.Name} ({FormatSize(file.Size)})");
                        }
                    }

                    // Throttling applies within the current depth group only.
                    while (tasks.Count >= _parallelism)
                    {
                        tasks.Remove(Task.WhenAny(tasks).GetAwaiter().GetResult());
                    }

                    tasks.Add(Task.Run(() =>
                    {
                        try
                        {
                            // Paths are relative to the SFTP working directory; the trailing '/'
                            // is trimmed for DeleteDirectory.
                            if (file.Name.EndsWith("/"))
                            {
                                // Delete directory
                                client.DeleteDirectory(file.Name.TrimEnd('/'));
                            }
                            else
                            {
                                // Delete file
                                client.DeleteFile(file.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new SshDeployException("Failed to delete file " + file.Name + ": " + ex.Message, ex);
                        }
                    }));
                }
                catch (Exception ex) when (ex is not SshDeployException)
                {
                    // Catches failures raised on this loop thread while queuing; the filter keeps
                    // an already wrapped SshDeployException unchanged.
                    throw new SshDeployException("Failed to delete file " + file.Name + ": " + ex.Message, ex);
                }
            }

            // Waits for the whole group, so the first failure stops deletion of the shallower
            // groups.
            Task.WhenAll(tasks.ToArray()).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Copies the uploaded files from a temporary directory to the final destination directory using SSH commands.
    /// </summary>
    /// <param name="client">The SshClient instance used to execute SSH commands.</param>
    private void CopyUploadedFiles(SshClient client)
    {
        // With nothing uploaded, no temporary directory was created, so there is nothing to copy
        // or remove.
        if (!_filesToUpload.Any())
        {
            return;
        }

        // The temporary path is built from RemotePath and the directory name. cp -p keeps modes
        // and timestamps, including the write times set after upload; -r recurses; -v lists each
        // file; and -T treats the destination as the target directory itself, so the temporary
        // tree's contents are merged into RemotePath instead of being copied into a subdirectory.
        var tempPath = _activeProfile!.RemotePath + "/" + _tempUploadDir;

        // Construct the command to move the files
        var command = $"cp -prvT {QuoteShellArgument(tempPath)} {QuoteShellArgument(_activeProfile.RemotePath)}";

        // Run the command using SSH
        if (!RunSshCommands(client, "copy", [command], false, false))
        {
            // RunSshCommands is called without throwing and without a header, so this is the
            // exception raised, and the temporary directory is left in place.
            throw new SshDeployException($"Failed to copy uploaded files from {_activeProfile!.RemotePath}/{_tempUploadDir} to {_activeProfile.RemotePath}");
        }

        command = $"rm -r {QuoteShellArgument(tempPath)}";

        // Run the command using SSH
        if (!RunSshCommands(client, "delete", [command], false, false))
        {
            // Reached only after a successful copy, so the new files are already in place when the
            // removal fails.
            throw new SshDeployException("Failed to delete temporary upload directory: " + _activeProfile.RemotePath + "/" + _tempUploadDir);
        }
    }

    /// <summary>
    /// Quotes a value so that a POSIX shell treats it as a single literal argument.
    /// </summary>
    /// <param name="value">The value to quote.</param>
    /// <returns>The quoted value.</returns>
    private static string QuoteShellArgument(string value)
    {
        // Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
        // quote, reopen), so it's becomes 'it'\''s'; a null value becomes ''.
        return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Checks if a file should be ignored based on the ignore list in the deployment profile.
    /// </summary>
    /// <param name="fileName">The name of the file.</param>
    /// <returns>True if the file should be ignored, false otherwise.</returns>
    private bool IsIgnoredRemoteFile(string fileName)
    {
        // Same glob matching as for local files, applied to remote-only entries after the delta is
        // computed.
        return IsIgnoredFile(fileName, _activeProfile!.IgnoredRemoteFiles);
    }

    /// <summary>
    /// Returns the depth of the file path. For example, "/foo/bar/" would return 2.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>The depth of the given file path.</returns>
    private int GetPathDepth(string path)
    {
        // Counts separators and ignores a trailing one, so 'x.txt' and 'a/' are 0, while 'a/b' and
        // 'a/b/' are 1.
        var d = path.Count(c => c == '/');
        if (path.EndsWith('/'))
            d--;
        return d;
    }

    /// <summary>
    /// Shows the upload progress.
    /// </summary>
    private async Task ShowUploadProgress(CancellationToken cancellationToken)
    {
        // Returns at once when output is quiet or progress is hidden; UploadFiles still cancels
        // and awaits it.
        if (_cmdParams.HasFlag(CommandLineParams.Quiet) || _cmdParams.HasFlag(CommandLineParams.HideProgress))
        {
            return;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            lock (_console)
            {
                // Nothing is shown until more than 2% is done, using integer division: with
                // 10,000,000 bytes in total, the display starts once more than 200,000 bytes have
                // been sent.
                if (_uploadCurrentSize > 0 && _uploadTotalSize > 0 && _uploadCurrentSize > _uploadTotalSize / 50)
                {
                    // Start writing progress when 2% of the total size is uploaded to
                    // avoid flickering progress display with small files
                    var percent = (double)_uploadCurrentSize * 100 / _uploadTotalSize;
                    // Elapsed time is measured from the moment UploadFiles reset the counters.
                    var elapsed = (DateTime.UtcNow - _uploadStartTime).ToString(@"hh\:mm\:ss");
                    _console.WriteProgress($"{elapsed} - {FormatSize(_uploadCurrentSize)}/{FormatSize(_uploadTotalSize)} - {percent:N0}%");
                }
            }
            // ContinueWith swallows the cancellation of the delay, so stopping ends the loop
            // through its condition instead of throwing out of this method.
            await Task.Delay(1000, cancellationToken).ContinueWith(t => {});
        }

        // Clears the progress line once UploadFiles has cancelled the loop.
        _console.ClearCurrentLine();
    }

    /// <summary>
    /// Checks if a file name matches any of the ignored file patterns.
    /// </summary>
    /// <param name="fileName">The name of the file.</param>
    /// <param name="ignoreList">The list of ignored files.</param>
    /// <returns>True if the file name matches any of the ignored file patterns; otherwise, false.</returns>
    private bool IsIgnoredFile(string fileName, List<string>? ignoreList)
    {
        // A missing or empty list ignores nothing.
        if (ignoreList is null || ignoreList.Count == 0)
        {
            return false;
        }

        foreach (var pattern in ignoreList)
        {
            // A regex is built and cached the first time a pattern is used.
            if (!_ignoredFileRegex.TryGetValue(pattern, out var regex))
            {
                var regexPattern = Regex.Escape(pattern)
                    .Replace(@"\*\*", ".*") // ** matches any number of directories
                    .Replace(@"\*", @"[^/\\]*") // * matches any file name part - does not pass directory separator
                    .Replace(@"\?", "."); // ? matches any single character
                // Anchored at both ends, so a pattern must match the whole relative name; matching
                // is case-sensitive.
                regex = new Regex("^" + regexPattern + "$", RegexOptions.Compiled);
                // If two threads build the same pattern, the later, equivalent regex simply
                // replaces the earlier one.
                _ignoredFileRegex.AddOrUpdate(pattern, regex, (key, oldValue) => regex);
            }

            // The first matching pattern decides.
            if (regex.IsMatch(fileName))
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Prepares the delta lists of local and remote files.
    /// </summary>
    private void PrepareDeltaLists()
    {
        // Sort the lists by name
        _localFiles.Sort((a, b) => a.Name.CompareTo(b.Name));
        // Both lists are sorted by name with culture-aware string comparison, which lets
        // HandleRemoteOnlyFiles see a directory before its contents. Names are otherwise matched
        // by exact equality, and each lookup scans the whole other list.
        _remoteFiles.Sort((a, b) => a.Name.CompareTo(b.Name));

        // Find local files that only exist in the local directory
        _localOnlyFiles = _localFiles.Where(x => !_remoteFiles.Any(y => y.Name == x.Name)).ToList();

        // Find remote files that only exist in the remote directory
        _remoteOnlyFiles = _remoteFiles.Where(x => !_localFiles.Any(y => y.Name == x.Name)).ToList();

        // Find local files that are not identical to the remote files
        _localModifiedFiles = _localFiles
            .Where(x => x.Size != _remoteFiles.FirstOrDefault(y => y.Name == x.Name)?.Size
                || Math.Abs((x.LastWriteTimeUtc - (_remoteFiles.FirstOrDefault(y => y.Name == x.Name)?.LastWriteTimeUtc ?? DateTime.MinValue)).TotalSeconds) > 2)
            .Except(_localOnlyFiles)
            .ToList();

        // A file counts as modified when the sizes differ or the write times are more than 2
        // seconds apart: local 1000 bytes at 12:00:03 against remote 1000 bytes at 12:00:02 is
        // unchanged, but at 12:00:05 it is uploaded. Directory entries have no size or time on
        // either side, so an existing directory never counts as modified and only local-only
        // directories reach the upload list. Local-only entries are excluded from the modified
        // set, so none appears twice.
        _filesToUpload = _localOnlyFiles.Concat(_localModifiedFiles).ToList();

        if (_cmdParams.HasFlag(CommandLineParams.Verbose))
        {
            _console.WriteLine($"- {_localOnlyFiles.Count} local-only, {_remoteOnlyFiles.Count} remote-only, {_localModifiedFiles.Count} locally modified files");
            _console.WriteLine($"- {_filesToUpload.Count} files to upload");
        }
    }

    /// <summary>
    /// Formats a given file size in bytes into a human-readable string representation.
    /// </summary>
    /// <param name="size">The size in bytes.</param>
    /// <returns>The formatted size as a string.</returns>
    private string FormatSize(long size)
    {
        // Binary units with two decimals in the current culture: 1536 gives 1.50 KB and 5,242,880
        // gives 5.00 MB.
        if (size < 1024)
        {
            return $"{size} B";
        }
        if (size < 1024 * 1024)
        {
            return $"{size / 1024.0:N2} KB";
        }
        if (size < 1024 * 1024 * 1024)
        {
            return $"{size / (1024.0 * 1024.0):N2} MB";
        }
        return $"{size / (1024.0 * 1024.0 * 1024.0):N2} GB";
    }
}
