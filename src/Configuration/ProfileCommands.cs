namespace DotnetSshDeploy.Configuration;

/// <summary>
/// The shell commands that a profile runs on the remote.
/// </summary>
internal class ProfileCommands
{
    /// <summary>
    /// Commands run before the files are uploaded.
    /// </summary>
    public List<string>? PreUpload { get; set; }

    /// <summary>
    /// Commands run after the upload, before the files are deleted and copied into place.
    /// </summary>
    public List<string>? PreInstall { get; set; }

    /// <summary>
    /// Commands run after the files are copied into place.
    /// </summary>
    public List<string>? PostInstall { get; set; }
}
