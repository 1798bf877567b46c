/*
 * Runs SshDeploy on the arguments; its result becomes the exit code.
 */
namespace DotnetSshDeploy
{
    class Program
    {
        static int Main(string[] args)
        {
            return new SshDeploy().Execute(args);
        }
    }
}
