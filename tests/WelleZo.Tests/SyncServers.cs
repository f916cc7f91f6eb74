/*
 * Runs a real sync server as a child process on a free loopback port, each in a new temporary
 * directory that Dispose deletes. A Start method writes any config and a self-signed certificate
 * into that directory. It then launches the process through the private constructor, which
 * captures standard error into output, and returns only after Ready has connected to the port.
 * Handler gives clients an HttpClientHandler pinned to that certificate. A failure to start or
 * listen surfaces as InvalidOperationException carrying the captured stderr and, for apache2, its
 * error log.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WelleZo.Tests;

/// <summary>
/// One sync server on 127.0.0.1, started for a test in its own temporary directory and stopped
/// again: apache2 with mod_dav over HTTPS, moto_server over HTTPS, or the relay stand-in over
/// loopback HTTP. The HTTPS servers use a certificate made here, which only <see cref="Handler"/>
/// trusts.
/// </summary>
internal sealed class SyncServer : IDisposable
{
    /// <summary>
    /// Bounds the wait in Ready and the relay's first-line read, and is the timeout of the client
    /// that creates the S3 bucket.
    /// </summary>
    static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    readonly Process process;
    readonly string directory;
    readonly X509Certificate2? certificate;
    /// <summary>
    /// Collects stderr lines; appends are locked because ErrorDataReceived is raised on another
    /// thread.
    /// </summary>
    readonly StringBuilder output = new();

    SyncServer(string directory, X509Certificate2? certificate, ProcessStartInfo start)
    {
        this.directory = directory;
        this.certificate = certificate;
        // Redirection must be chosen before Process.Start; stdout is redirected only by
        // StartRelay.
        start.RedirectStandardError = true;
        process = Process.Start(start) ?? throw new InvalidOperationException($"{start.FileName} did not start.");
        // The handler is attached before BeginErrorReadLine so no line is missed; at end of stream
        // line.Data is null and AppendLine adds just a newline.
        process.ErrorDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// Set by Ready and empty until then. The WebDAV URL ends in a slash and the S3 and relay URLs
    /// do not, which is why callers join paths differently.
    /// </summary>
    public string Url { get; private set; } = "";

    /// <summary>
    /// A WebDAV share at Url (an object URL beneath it is writable) with Basic auth for one user,
    /// strong ETags from the content digest.
    /// </summary>
    public static SyncServer StartWebDav(string username, string password)
    {
        var directory = NewDirectory();
        var certificate = WriteCertificate(directory);
        Directory.CreateDirectory(Path.Combine(directory, "dav"));
        // The users file has one user:hash line in apache's {SHA} form, the base64 of the SHA-1
        // digest of the UTF-8 password.
        File.WriteAllText(Path.Combine(directory, "users"),
            $"{username}:{{SHA}}{Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(password)))}\n");
        var port = FreePort();
        // Each module name below becomes a line such as LoadModule dav_module with mod_dav.so in
        // this directory.
        var modules = "/usr/lib/apache2/modules";
        // Keeps the whole server inside the temp directory: a loopback listener, pid, runtime and
        // error log, TLS from the PEM files written above, digest-based ETags, and a DAV root at
        // dav/ that needs Basic auth.
        File.WriteAllText(Path.Combine(directory, "httpd.conf"), string.Join('\n',
            $"ServerRoot {directory}",
            "ServerName 127.0.0.1",
            $"Listen 127.0.0.1:{port}",
            $"PidFile {directory}/httpd.pid",
            $"DefaultRuntimeDir {directory}",
            $"ErrorLog {directory}/error.log",
            string.Join('\n', new[] { "mpm_event", "authz_core", "authz_user", "authn_core", "authn_file", "auth_basic", "dav", "dav_fs", "ssl", "socache_shmcb" }
                .Select(module => $"LoadModule {module}_module {modules}/mod_{module}.so")),
            $"DavLockDB {directory}/davlock",
            "SSLEngine on",
            $"SSLCertificateFile {directory}/cert.pem",
            $"SSLCertificateKeyFile {directory}/key.pem",
            "FileETag Digest",
            $"DocumentRoot {directory}/dav",
            $"<Directory {directory}/dav>",
            "  Dav On",
            "  AuthType Basic",
            "  AuthName sync",
            $"  AuthUserFile {directory}/users",
            "  Require valid-user",
            "</Directory>",
            ""));
        // -DFOREGROUND keeps apache2 in the started process, so HasExited in Ready and Kill in
        // Dispose act on the server itself.
        var server = new SyncServer(directory, certificate, new ProcessStartInfo("apache2", ["-f", Path.Combine(directory, "httpd.conf"), "-DFOREGROUND"]));
        return server.Ready(port, $"https://127.0.0.1:{port}/");
    }

    /// <summary>An S3 endpoint at Url holding one empty bucket.</summary>
    public static SyncServer StartS3(string bucket)
    {
        var directory = NewDirectory();
        var certificate = WriteCertificate(directory);
        var port = FreePort();
        // moto_server gets the same PEM pair for its HTTPS listener.
        var server = new SyncServer(directory, certificate, new ProcessStartInfo("moto_server",
            ["-H", "127.0.0.1", "-p", port.ToString(), "-c", Path.Combine(directory, "cert.pem"), "-k", Path.Combine(directory, "key.pem")]));
        server.Ready(port, $"https://127.0.0.1:{port}");
        using var client = new HttpClient(server.Handler()) { Timeout = StartTimeout };
        // Creates the bucket with a PUT on its path through the pinned handler. .Result blocks
        // because this method is synchronous, and a non-success status throws.
        client.PutAsync($"{server.Url}/{bucket}", null).Result.EnsureSuccessStatusCode();
        return server;
    }

    /// <summary>The relay stand-in; it prints the free port it took.</summary>
    public static SyncServer StartRelay()
    {
        // No certificate is made because the relay speaks plain HTTP; Handler's callback would
        // refuse any certificate here.
        var server = new SyncServer(NewDirectory(), null,
            new ProcessStartInfo("python3", [Path.Combine(AppContext.BaseDirectory, "relay", "relay_server.py")]) { RedirectStandardOutput = true });
        // The first stdout line is the port. If the process ends first, the read yields null; if
        // no line arrives within StartTimeout, WaitAsync throws, which .Result wraps in an
        // AggregateException.
        var line = server.process.StandardOutput.ReadLineAsync().WaitAsync(StartTimeout).Result;
        var port = int.Parse(line ?? throw new InvalidOperationException("The relay stand-in exited: " + server.output));
        return server.Ready(port, $"http://127.0.0.1:{port}");
    }

    /// <summary>
    /// The transports' own handler settings, trusting only this server's certificate.
    /// </summary>
    public HttpMessageHandler Handler() => new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ServerCertificateCustomValidationCallback = (_, presented, _, _) =>
            certificate is not null && presented?.RawData.AsSpan().SequenceEqual(certificate.RawData) == true,
    };

    /// <summary>
    /// Kills the whole process tree and waits up to ten seconds. It then releases the certificate
    /// and deletes the directory with its config, keys and stored data.
    /// </summary>
    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(10_000);
        }
        process.Dispose();
        certificate?.Dispose();
        Directory.Delete(directory, true);
    }

    /// <summary>Waits, bounded, until the port takes connections.</summary>
    SyncServer Ready(int port, string url)
    {
        // Url is set before probing so it is in place when this returns.
        Url = url;
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                // Only a plain TCP connect is tried, with no TLS or HTTP request.
                probe.Connect(IPAddress.Loopback, port);
                return this;
            }
            catch (SocketException) when (elapsed.Elapsed < StartTimeout && !process.HasExited)
            {
                // Retries every 100 ms while StartTimeout has not passed and the process is alive;
                // once either filter condition fails, the exception falls to the next catch.
                Thread.Sleep(100);
            }
            catch (SocketException error)
            {
                // Only the apache2 config names error.log, so for the other servers the message
                // carries just the captured stderr.
                var log = Path.Combine(directory, "error.log");
                throw new InvalidOperationException($"{process.StartInfo.FileName} did not listen on {port}: {output}" +
                    (File.Exists(log) ? File.ReadAllText(log) : ""), error);
            }
        }
    }

    static string NewDirectory() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sync-server-" + Guid.NewGuid().ToString("N"))).FullName;

    static int FreePort()
    {
        // Port 0 lets the OS choose a free port; the listener is stopped so the server can bind
        // that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A self-signed certificate for 127.0.0.1, written as cert.pem and key.pem.</summary>
    static X509Certificate2 WriteCertificate(string directory)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Valid from five minutes ago for one day, so a small clock difference cannot make it not
        // yet valid.
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(Path.Combine(directory, "cert.pem"), certificate.ExportCertificatePem());
        // The key is written as unencrypted PKCS#8 PEM, so the servers load it without a
        // passphrase.
        File.WriteAllText(Path.Combine(directory, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        return certificate;
    }
}
