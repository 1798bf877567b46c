namespace DotnetSshDeploy;

/// <summary>
/// The switches given on the command line.
/// </summary>
[Flags]
internal enum CommandLineParams
{
    None = 0,
    Help = 1,
    HideProgress = 2,
    Quiet = 4,
    Verbose = 8,
}
