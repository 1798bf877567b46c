namespace DotnetSshDeploy;

/// <summary>
/// How files that only exist on the remote are handled without asking.
/// </summary>
internal enum NonInteractiveHandling
{
    Keep,
    Delete,
}
