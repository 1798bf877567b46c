namespace DotnetSshDeploy.Configuration;

/// <summary>
/// The content of the configuration file.
/// </summary>
internal class DeploymentConfiguration
{
    /// <summary>
    /// The deployment profiles by name.
    /// </summary>
    public Dictionary<string, DeploymentProfile> Profiles { get; set; } = [];
}
