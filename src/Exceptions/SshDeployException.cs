namespace DotnetSshDeploy.Exceptions;

/// <summary>
/// Represents an expected deployment error whose message is shown to the user.
/// </summary>
internal class SshDeployException : Exception
{
    /// <summary>
    /// Initializes a new instance with the specified message.
    /// </summary>
    /// <param name="message">The message shown to the user.</param>
    public SshDeployException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance with the specified message and the exception that caused it.
    /// </summary>
    /// <param name="message">The message shown to the user.</param>
    /// <param name="innerException">The exception that caused this error.</param>
    public SshDeployException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
