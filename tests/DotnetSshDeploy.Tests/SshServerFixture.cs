/*
 * Starts a throwaway OpenSSH server for the tests. The constructor generates a host key and a
 * client key, authorizes the client key, picks a free loopback port, writes an sshd_config and
 * launches sshd, then polls the port until it accepts a connection. Dispose kills the server and
 * deletes the whole folder, including the test project folders made under it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DotnetSshDeploy.Tests;

/// <summary>
/// Runs the real OpenSSH server on 127.0.0.1 with keys made in a temporary folder.
/// </summary>
public sealed class SshServerFixture : IDisposable
{
    private readonly Process _sshd;

    public SshServerFixture()
    {
        Folder = Directory.CreateTempSubdirectory("ssh-deploy-sshd").FullName;
        KeyFileName = Path.Combine(Folder, "id_ed25519");
        RunKeygen(Path.Combine(Folder, "host_key"));
        RunKeygen(KeyFileName);
        // The client's public key becomes the one authorized key, so the tests log in with
        // KeyFileName and no password.
        File.Copy(KeyFileName + ".pub", Path.Combine(Folder, "authorized_keys"));
        Port = FreePort();
        var config = Path.Combine(Folder, "sshd_config");
        File.WriteAllLines(config,
        [
            $"Port {Port}",
            "ListenAddress 127.0.0.1",
            $"HostKey {Folder}/host_key",
            $"AuthorizedKeysFile {Folder}/authorized_keys",
            $"PidFile {Folder}/sshd.pid",
            "StrictModes no",
            "Subsystem sftp internal-sftp",
        ]);
        Directory.CreateDirectory("/run/sshd");
        // -D keeps sshd in the foreground, so this Process is the server itself and Kill in
        // Dispose stops it.
        _sshd = Process.Start("/usr/sbin/sshd", ["-D", "-f", config]);
        // Retries every 100 ms. After 100 failed attempts, or once sshd has exited, the filter no
        // longer catches, so the SocketException escapes the constructor.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                break;
            }
            catch (SocketException) when (attempt < 100 && !_sshd.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Folder { get; }

    public string KeyFileName { get; }

    public int Port { get; }

    /// <summary>
    /// Returns a port on 127.0.0.1 that nothing listens on.
    /// </summary>
    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port, which is read back and released at
        // once.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _sshd.Kill();
        _sshd.WaitForExit();
        Directory.Delete(Folder, true);
    }

    private static void RunKeygen(string fileName)
    {
        // -N "" gives the key an empty passphrase and -q suppresses output; waiting ensures the
        // key files exist before the next step uses them.
        using var keygen = Process.Start("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-f", fileName]);
        keygen.WaitForExit();
    }
}
