namespace DotnetSshDeploy.Helpers;

/// <summary>
/// Writes normal output and a progress text that is kept on the current console line.
/// </summary>
internal class ConsoleHelper
{
    private int _progressLength;

    /// <summary>
    /// Writes one line of normal output, removing the progress text first.
    /// </summary>
    /// <param name="text">The text to write.</param>
    public void WriteLine(string text)
    {
        ClearCurrentLine();
        Console.WriteLine(text);
    }

    /// <summary>
    /// Shows the progress text on the current line, replacing the text that was shown before.
    /// </summary>
    /// <param name="text">The progress text.</param>
    public void WriteProgress(string text)
    {
        Console.Write("\r" + text.PadRight(_progressLength));
        _progressLength = text.Length;
    }

    /// <summary>
    /// Blanks the progress text on the current line, if any was shown.
    /// </summary>
    public void ClearCurrentLine()
    {
        if (_progressLength > 0)
        {
            Console.Write("\r" + new string(' ', _progressLength) + "\r");
            _progressLength = 0;
        }
    }
}
