using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DotnetSshDeploy.Configuration;

/// <summary>
/// The content of the configuration file.
/// </summary>
internal class DeploymentConfiguration
{
    /// <summary>
    /// The deployment profiles by name.
    /// </summary>
    public ProfileDictionary Profiles { get; set; } = [];

    /// <summary>
    /// Profiles by name; the names are written as they are, whatever the serializer does to property names.
    /// </summary>
    [JsonDictionary(NamingStrategyType = typeof(DefaultNamingStrategy))]
    public class ProfileDictionary : Dictionary<string, DeploymentProfile>;
}
