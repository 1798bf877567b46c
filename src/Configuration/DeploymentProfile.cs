namespace DotnetSshDeploy.Configuration;

/// <summary>
/// Describes where and how one local folder is deployed.
/// </summary>
internal class DeploymentProfile
{
    /// <summary>
    /// Whether this profile is used when no profile is named.
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// The SSH server's host name.
    /// </summary>
    public string HostName { get; set; } = string.Empty;

    /// <summary>
    /// The SSH server's port; 0 means 22.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// The user name to log in with.
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// The password to log in with, if any.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// The private key file to log in with, if any.
    /// </summary>
    public string? KeyFileName { get; set; }

    /// <summary>
    /// The passphrase of the private key file, if any.
    /// </summary>
    public string? KeyFilePassphrase { get; set; }

    /// <summary>
    /// The local folder to deploy; a relative path is taken from the configuration file's folder.
    /// </summary>
    public string LocalPath { get; set; } = string.Empty;

    /// <summary>
    /// The remote folder to deploy to.
    /// </summary>
    public string RemotePath { get; set; } = string.Empty;

    /// <summary>
    /// Glob patterns of local files that are not deployed.
    /// </summary>
    public List<string>? IgnoredLocalFiles { get; set; }

    /// <summary>
    /// Glob patterns of remote files that are neither listed nor deleted.
    /// </summary>
    public List<string>? IgnoredRemoteFiles { get; set; }

    /// <summary>
    /// The shell commands run on the remote.
    /// </summary>
    public ProfileCommands Commands { get; set; } = new();
}
