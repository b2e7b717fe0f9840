/*
 * Prepares and starts a Java-based game launcher. It downloads a manifest and its RSA signature,
 * checks the signature against an RSA public key, then uses the manifest's paths and SHA-256
 * hashes to fetch and install a private Java 21 runtime with JavaFX and the launcher jar under a
 * per-user data folder. Main runs every step in order while holding an exclusive lock file. All
 * file downloads go through Download, which targets either the public host or, when a startup
 * probe succeeds, a server on the local network. A small WinForms window shows progress, and
 * closing it cancels at the next progress update; --prepare-only skips the window and the launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class StandaloneBootstrap
{
    /// <summary>
    /// Shape of the signed bootstrap.json, filled by JavaScriptSerializer; Main rejects it unless
    /// schema, runtimeVersion, runtimeRoot and both hashes pass its checks, since several of these
    /// values become path segments.
    /// </summary>
    public sealed class Manifest
    {
        public int schema { get; set; }
        public string launcherPath { get; set; }
        public string launcherSha256 { get; set; }
        public string runtimePath { get; set; }
        public string runtimeSha256 { get; set; }
        public string runtimeVersion { get; set; }
        public string runtimeRoot { get; set; }
    }

    // Do not proxy or copy this exe without replacing this key or re-signing the manifest.
    private const string Domain = "launcher.game-host.example";
    /// <summary>
    /// RSA public key in XML form used to verify bootstrap.json.sig; an environment variable, when
    /// set, replaces the built-in value.
    /// </summary>
    private static readonly string Key = Environment.GetEnvironmentVariable("BOOTSTRAP_MANIFEST_KEY") ?? "<RSAKeyValue><Modulus>vy9+X4iPDv/jQqVaJ3Pf/EwMwQRV7xbkX+zEUGngFvxsUkkbg1lanciVrbyXv7u+24bpm/ARYU5X84hcYPXSZunveEaM0t3LNxT4Ggf1L4jpXpqpgye2Uej75XiBon+/msufG0QnN49QE15IKdiiBZDnt7416VEt7yRAl5Avygu/eUtaKskTTMynIGjt61U9WxutekOlvJCUfx3TOUc1NGTIZBCmk6bBvBeP62oggnMOSPCgYdL39pA6cgb1b3LVX/ddHO4j7K2RJvp9q3dBN02jvcEw9A0Tntb9Q1p8mLOssk1WMXJnXEX5Wrf1FLFDlD9h7dR5eIxDehQLYdwsMw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Host probed by IsTrustedHomeServer and used as the download target in LAN mode; an
    /// environment variable can replace the default.
    /// </summary>
    private static readonly string HomeServer = Environment.GetEnvironmentVariable("BOOTSTRAP_HOME_SERVER") ?? "192.168.1.120";
    /// <summary>
    /// Set once by IsTrustedHomeServer before the first download; it switches Download's target
    /// host and certificate check, and adds the LAN hosts file for Java.
    /// </summary>
    private static bool lan;
    /// <summary>
    /// True for --prepare-only; the window is never created, SetStatus does nothing, and Main
    /// returns before starting Java.
    /// </summary>
    private static bool quiet;
    /// <summary>
    /// Set by the window's FormClosing handler and only acted on inside SetStatus.
    /// </summary>
    private static bool cancelled;
    private static Form window;
    private static Label status;
    private static ProgressBar progress;

    [STAThread]
    private static int Main(string[] args)
    {
        // Forces TLS 1.2 for the HttpWebRequest downloads.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EraOfFlame", "bootstrap");
        string report = null;
        // --prepare-only is found anywhere in args, while the valued options below need a
        // following argument.
        quiet = Array.IndexOf(args, "--prepare-only") >= 0;
        // The i + 1 bound ensures a value exists, and ++i skips past it; a trailing --data-dir
        // with no value is ignored.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--data-dir") dataDir = Path.GetFullPath(args[++i]);
            else if (args[i] == "--report") report = Path.GetFullPath(args[++i]);
        }
        Directory.CreateDirectory(dataDir);
        try
        {
            // FileShare.None makes a second bootstrap on the same data folder fail here with an
            // IOException, which the catch turns into an error file and exit code 1.
            using (FileStream processLock = new FileStream(
                Path.Combine(dataDir, "bootstrap.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None))
            {
                ShowProgress();
                SetStatus("Connecting to Era Of Flame", 0);
                lan = IsTrustedHomeServer();
                string manifestPath = Path.Combine(dataDir, "bootstrap.json");
                // Size caps: 128 KiB for the manifest and 4096 bytes for the signature, enforced
                // in Download.
                Download("bootstrap.json", manifestPath, 128 * 1024);
                Download("bootstrap.json.sig", manifestPath + ".sig", 4096);
                byte[] bytes = File.ReadAllBytes(manifestPath);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(Key);
                    // Verifies the exact downloaded bytes, which are the same bytes parsed below,
                    // so nothing unsigned reaches the deserializer.
                    if (!rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"),
                        Convert.FromBase64String(File.ReadAllText(manifestPath + ".sig"))))
                        throw new InvalidDataException("Invalid server manifest signature.");
                }
                Manifest manifest = new JavaScriptSerializer().Deserialize<Manifest>(System.Text.Encoding.UTF8.GetString(bytes));
                // runtimeVersion must look like "21.0.3+9", and runtimeRoot may not contain
                // slashes or start with a dot, so both stay single folder names inside dataDir.
                if (manifest.schema != 1 || !Regex.IsMatch(manifest.runtimeVersion ?? "", @"^21\.[0-9.+-]+$") ||
                    !Regex.IsMatch(manifest.runtimeRoot ?? "", @"^[A-Za-z0-9][A-Za-z0-9_.+-]*$") ||
                    !IsHash(manifest.runtimeSha256) || !IsHash(manifest.launcherSha256))
                    throw new InvalidDataException("Unsupported server manifest.");

                string runtimeDir = Path.Combine(dataDir, "runtimes", manifest.runtimeVersion, manifest.runtimeRoot);
                // The runtime is installed only when javaw.exe is missing; an existing install is
                // still rechecked by ValidateRuntime below.
                if (!File.Exists(Path.Combine(runtimeDir, "bin", "javaw.exe")))
                {
                    string archive = Path.Combine(dataDir, "java-" + manifest.runtimeVersion + ".zip");
                    SetStatus("Downloading Java 21 + JavaFX (first launch)", 0);
                    Download(manifest.runtimePath, archive, 250000000);
                    VerifyHash(archive, manifest.runtimeSha256);
                    // A random staging folder keeps a half-extracted archive out of the final
                    // location until validation passes.
                    string staging = Path.Combine(dataDir, "runtimes", "install-" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        SetStatus("Installing private Java runtime", 0);
                        ExtractSafe(archive, staging);
                        ValidateRuntime(Path.Combine(staging, manifest.runtimeRoot), manifest.runtimeVersion);
                        // installed is the runtimeVersion folder, and the whole staging folder
                        // becomes it, so the archive's top-level folder must be named runtimeRoot
                        // for javaw.exe to land where the check above looks.
                        string installed = Path.GetDirectoryName(runtimeDir);
                        Directory.CreateDirectory(Path.GetDirectoryName(installed));
                        // A leftover runtimeVersion folder without javaw.exe means an earlier
                        // install broke; Directory.Move would fail on it, so the user is told to
                        // remove it.
                        if (Directory.Exists(installed))
                            throw new IOException("Incomplete Java installation. Remove this folder and retry: " + installed);
                        Directory.Move(staging, installed);
                    }
                    finally
                    {
                        // Runs on success too: after the move staging no longer exists, and the
                        // archive is always removed.
                        if (Directory.Exists(staging)) Directory.Delete(staging, true);
                        if (File.Exists(archive)) File.Delete(archive);
                    }
                }
                ValidateRuntime(runtimeDir, manifest.runtimeVersion);

                // The launcher folder is named by the expected hash, so each launcher build gets
                // its own folder.
                string launcherDir = Path.Combine(dataDir, "launchers", manifest.launcherSha256);
                Directory.CreateDirectory(launcherDir);
                string jar = Path.Combine(launcherDir, "Launcher.jar");
                // Hash returns lowercase, so the manifest value is lowercased before comparing;
                // the jar is rehashed on every run.
                if (!File.Exists(jar) || Hash(jar) != manifest.launcherSha256.ToLowerInvariant())
                {
                    SetStatus("Downloading current launcher", 0);
                    // Downloading to ".new" keeps the old jar in place until the new one passes
                    // its hash check.
                    Download(manifest.launcherPath, jar + ".new", 50000000);
                    VerifyHash(jar + ".new", manifest.launcherSha256);
                    if (File.Exists(jar)) File.Delete(jar);
                    File.Move(jar + ".new", jar);
                }
                string bootstrapExe = Path.Combine(launcherDir, "Launcher.exe");
                // Copies the running executable beside the jar only once; an existing copy is not
                // replaced.
                if (!File.Exists(bootstrapExe)) File.Copy(Application.ExecutablePath, bootstrapExe);
                // Points Java's Unix-domain socket temp folder at the Windows Temp directory,
                // quoted in case the path has spaces.
                string javaOptions = "-Djdk.net.unixdomain.tmpdir=\"" +
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp") + "\"";
                if (lan)
                {
                    string hosts = Path.Combine(launcherDir, "launcher-lan.hosts");
                    // The hosts file maps both service names to the home server, so the Java
                    // launcher resolves them the same way Download does in LAN mode.
                    File.WriteAllText(hosts,
                        "127.0.0.1 localhost\n" +
                        "::1 localhost\n" +
                        HomeServer + " launcher.game-host.example play.game-host.example\n",
                        System.Text.Encoding.ASCII);
                    javaOptions += " -Djdk.net.hosts.file=\"" + hosts + "\"";
                }
                // Success report for --report, including whether the LAN fallback was used and the
                // hash of the jar as it now sits on disk.
                if (report != null)
                    File.WriteAllText(report, new JavaScriptSerializer().Serialize(new {
                        java = Path.Combine(runtimeDir, "bin", "javaw.exe"),
                        launcherJar = jar,
                        runtimeVersion = manifest.runtimeVersion,
                        insecureLanFallback = lan,
                        launcherSha256 = Hash(jar)
                    }));
                // In prepare-only mode the lock is released by the using block and nothing is
                // launched.
                if (quiet) return 0;
                SetStatus("Starting launcher", 100);
                window.Hide();
                // Releasing the lock before launching lets another bootstrap run while the
                // launcher is open; the using block's later Dispose is harmless.
                processLock.Dispose();
                ProcessStartInfo psi = new ProcessStartInfo(
                    Path.Combine(runtimeDir, "bin", "java.exe"),
                    "-jar \"" + jar + "\"")
                { WorkingDirectory = launcherDir, UseShellExecute = false, CreateNoWindow = true,
                  RedirectStandardError = true, RedirectStandardOutput = true };
                // JAVA_HOME and PATH point at the private runtime first, so tools the launcher
                // starts find this Java.
                psi.EnvironmentVariables["JAVA_HOME"] = runtimeDir;
                psi.EnvironmentVariables["PATH"] = Path.Combine(runtimeDir, "bin") + ";" +
                    (Environment.GetEnvironmentVariable("PATH") ?? "");
                psi.EnvironmentVariables["JDK_JAVA_OPTIONS"] = javaOptions;
                // Removing these variables keeps options from the user's environment out of the
                // launched JVM; only JDK_JAVA_OPTIONS set above is passed.
                psi.EnvironmentVariables.Remove("JAVA_TOOL_OPTIONS");
                psi.EnvironmentVariables.Remove("_JAVA_OPTIONS");
                string log = Path.Combine(dataDir, "launcher-startup.log");
                // FileShare.ReadWrite lets a later bootstrap open the log while this launcher still
                // writes to it.
                using (StreamWriter writer = new StreamWriter(new FileStream(log, FileMode.Create,
                    FileAccess.Write, FileShare.ReadWrite), System.Text.Encoding.UTF8))
                using (Process child = Process.Start(psi))
                {
                    // Output and error events can arrive on different threads, so one lock
                    // serializes writes to the shared writer.
                    object gate = new object();
                    DataReceivedEventHandler capture = (sender, e) =>
                    {
                        // Null Data marks the end of that stream.
                        if (e.Data == null) return;
                        lock (gate)
                        {
                            writer.WriteLine(Redact(e.Data));
                            // Flushing each line keeps the log readable while Java is still
                            // running.
                            writer.Flush();
                        }
                    };
                    child.OutputDataReceived += capture;
                    child.ErrorDataReceived += capture;
                    child.BeginOutputReadLine();
                    child.BeginErrorReadLine();
                    child.WaitForExit();
                    // A nonzero exit is raised as an exception so the catch below shows it and
                    // writes the error file.
                    if (child.ExitCode != 0)
                        throw new Exception("Java exited with code " + child.ExitCode + ". Details: " + log);
                }
                return 0;
            }
        }
        catch (Exception ex)
        {
            string error = Path.Combine(dataDir, "bootstrap-error.txt");
            // ISO 8601 UTC timestamp ("O" format) followed by the full exception text, stack trace
            // included.
            File.WriteAllText(error, DateTime.UtcNow.ToString("O") + "\n" + ex);
            if (report != null) File.WriteAllText(report, new JavaScriptSerializer().Serialize(new {
                error = ex.Message, errorLog = error
            }));
            // Only the message goes in the box; details stay in the error file.
            if (!quiet) MessageBox.Show(ex.Message + "\n\nDetails: " + error, "Era Of Flame",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally { if (window != null) window.Dispose(); }
    }

    /// <summary>
    /// Creates a modeless window with no message loop; Application.DoEvents in SetStatus keeps it
    /// painting and lets a close be noticed.
    /// </summary>
    private static void ShowProgress()
    {
        if (quiet) return;
        Application.EnableVisualStyles();
        window = new Form { Text = "Era Of Flame", ClientSize = new System.Drawing.Size(420, 96), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen };
        status = new Label { Left = 16, Top = 16, Width = 388, Height = 24 };
        progress = new ProgressBar { Left = 16, Top = 52, Width = 388, Height = 20 };
        window.Controls.Add(status);
        window.Controls.Add(progress);
        // Closing does not stop work at once; the flag is read at the next SetStatus.
        window.FormClosing += delegate { cancelled = true; };
        window.Show();
        Application.DoEvents();
    }

    /// <summary>
    /// A null text keeps the current label. The value is clamped to 0–100, so 150 shows as 100.
    /// Downloads call this for every chunk and extraction for every entry, which makes these the
    /// points where a cancel can be raised.
    /// </summary>
    private static void SetStatus(string text, int value)
    {
        if (quiet) return;
        if (text != null) status.Text = text;
        progress.Value = Math.Max(0, Math.Min(100, value));
        Application.DoEvents();
        if (cancelled) throw new OperationCanceledException("Download cancelled.");
    }

    /// <summary>
    /// Returns true only when port 443 accepts within 700 ms and the TLS 1.2 handshake validates a
    /// certificate for Domain with revocation checking; any failure or exception gives false.
    /// </summary>
    private static bool IsTrustedHomeServer()
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                IAsyncResult connect = client.BeginConnect(HomeServer, 443, null, null);
                using (WaitHandle wait = connect.AsyncWaitHandle)
                    if (!wait.WaitOne(700)) return false;
                client.EndConnect(connect);
                client.ReceiveTimeout = client.SendTimeout = 2000;
                using (SslStream tls = new SslStream(client.GetStream(), false))
                    tls.AuthenticateAsClient(Domain, null,
                        System.Security.Authentication.SslProtocols.Tls12, true);
            }
            return true;
        }
        catch { return false; }
    }

    private static void Download(string path, string destination, long limit)
    {
        // Only relative paths made of letters, digits and _+./- are allowed, with no leading slash
        // and no "..", so a manifest path cannot leave the server root.
        if (string.IsNullOrEmpty(path) || !Regex.IsMatch(path, "^[A-Za-z0-9_+./-]+$") ||
            path.StartsWith("/") || path.Contains(".."))
            throw new InvalidDataException("Invalid download path.");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create((lan ? "https://" + HomeServer + "/" : "https://" + Domain + "/") + path);
        // The Host header stays Domain even when the URL uses the home server, so the request is
        // routed the same way in both modes.
        request.Host = Domain;
        // Redirects are refused, and any status other than 200 is rejected below.
        request.AllowAutoRedirect = false;
        request.Timeout = request.ReadWriteTimeout = 30000;
        request.UserAgent = "EraOfFlame-Bootstrap/2";
        if (lan)
            // TLS identity remains strict, but the connection intentionally targets the trusted home server IP.
            request.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                cert != null && (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None &&
                new X509Certificate2(cert).GetNameInfo(X509NameType.DnsName, false) == Domain;
        string temp = destination + ".part";
        try
        {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // ContentLength is -1 when unknown, which passes this check; the streaming count
                // below still enforces the limit.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit)
                    throw new IOException("Invalid download response.");
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(temp))
                {
                    byte[] buffer = new byte[65536];
                    long total = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                        if (total > limit) throw new IOException("Download exceeds size limit.");
                        output.Write(buffer, 0, read);
                        // Percent from bytes so far, e.g. 32768 of 131072 gives 25; an unknown
                        // length leaves the bar at 0.
                        SetStatus(null, response.ContentLength > 0 ? (int)(total * 100 / response.ContentLength) : 0);
                    }
                    if (response.ContentLength >= 0 && total != response.ContentLength)
                        throw new IOException("Incomplete download.");
                }
            }
            // The destination is replaced only after the whole body has arrived.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(temp, destination);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static string Hash(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream input = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    private static void VerifyHash(string file, string expected)
    {
        if (Hash(file) != expected.ToLowerInvariant())
            throw new InvalidDataException("Invalid download checksum: " + Path.GetFileName(file));
    }

    private static bool IsHash(string value)
    {
        // Null counts as invalid; either case of hex digit is accepted.
        return Regex.IsMatch(value ?? "", "^[a-fA-F0-9]{64}$");
    }

    /// <summary>
    /// Both Java executables must exist, and the release file must name the version without its "+"
    /// build part, so "21.0.3+9" needs JAVA_VERSION="21.0.3", and must mention javafx.controls.
    /// </summary>
    private static void ValidateRuntime(string path, string version)
    {
        if (!File.Exists(Path.Combine(path, "bin", "javaw.exe")) ||
            !File.Exists(Path.Combine(path, "bin", "java.exe")))
            throw new InvalidDataException("Downloaded Java is incomplete.");
        string release = File.ReadAllText(Path.Combine(path, "release"));
        if (!release.Contains("JAVA_VERSION=\"" + version.Split('+')[0] + "\"") ||
            !release.Contains("javafx.controls"))
            throw new InvalidDataException("Java version or JavaFX modules do not match.");
    }

    private static void ExtractSafe(string archive, string root)
    {
        Directory.CreateDirectory(root);
        // The trailing separator stops a sibling folder sharing the same prefix from passing the
        // containment check.
        string rootFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        using (ZipArchive zip = ZipFile.OpenRead(archive))
        {
            long total = 0;
            if (zip.Entries.Count > 20000) throw new InvalidDataException("Too many archive entries.");
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                // Rejects entries resolving outside root, names containing a colon, and entries
                // whose Unix mode in the upper 16 bits of the external attributes marks a symbolic
                // link (0xA000).
                if (!target.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ||
                    entry.FullName.Contains(":") ||
                    ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                    throw new InvalidDataException("Unsafe archive path.");
                // Declared uncompressed sizes are summed across entries and capped at
                // 2,000,000,000 bytes, alongside the 20000-entry limit above.
                total += entry.Length;
                if (total > 2000000000L) throw new InvalidDataException("Archive is too large.");
                // Zip directory entries end with "/" and only create folders.
                if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(target, FileMode.CreateNew))
                        input.CopyTo(output);
                }
                // Updates nothing visible but pumps window messages and checks for cancel once per
                // entry.
                SetStatus(null, 0);
            }
        }
    }

    private static string Redact(string line)
    {
        // Case-insensitive: a key name, then any run of spaces, colons, equals signs or quotes,
        // then the value up to the next space, comma or quote; "accessToken=abc123" becomes
        // "accessToken=[REDACTED]".
        return Regex.Replace(line, @"(?i)(accessToken|refreshToken|password|serverToken)([\s:=\""']+)([^\s,\""']+)", "$1$2[REDACTED]");
    }
}
