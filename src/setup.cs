/*
 * Installer helper run with a single action: inspect, prepare or firewall. NativeInstallPolicy
 * reads JSON state files and checks that existing company data under ProgramData is complete,
 * consistent and tied to an accepted release. NativeNetwork lists private IPv4 addresses and
 * replaces an inbound firewall rule through netsh. NativeSetup.Main maps the action to these calls
 * and to exit codes, printing plain Exception messages as they are.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal class NativeInstallPolicy
{
    /// <summary>
    /// One serializer instance is shared for reading and writing every JSON file.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// The ReadWrite and Delete sharing flags let a file that another process holds open for
    /// writing or deletion still be read. The reader honours a byte-order mark and otherwise
    /// decodes UTF-8. Numbers arrive as boxed numeric types, so callers convert them.
    /// </summary>
    internal static Dictionary<string,object> Read(string path)
    {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            return Json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
    }

    /// <summary>
    /// Returns false only when native.json is absent and neither the database nor the license
    /// folder exists, so there is nothing to keep. Returns true only after every check below
    /// passes, and any partial or mismatched state throws.
    /// </summary>
    internal static bool ValidateData(string data)
    {
        string state = Path.Combine(data, "native.json");
        if (!File.Exists(state)) {
            if (Directory.Exists(Path.Combine(data, "database")) || Directory.Exists(Path.Combine(data, "license")))
                throw new Exception("Des données sont présentes mais leur configuration manque. Elles sont conservées ; contactez l’assistance.");
            return false;
        }
        var config = Read(state);
        // The port must lie in 1024–65535 and format must be 1. For example, 8080 passes and 80
        // throws.
        int port = Convert.ToInt32(config["port"]);
        if (port < 1024 || port > 65535 || Convert.ToInt32(config["format"]) != 1)
            throw new Exception("La configuration existante n’est pas compatible. Les données sont conservées.");
        // Each of these four keys must exist with a non-blank value.
        foreach (string key in new[] { "db_password", "redis_password", "secret_key", "installation_id" }) {
            if (!config.ContainsKey(key) || string.IsNullOrWhiteSpace(config[key].ToString()))
                throw new Exception("La configuration existante est incomplète. Les données sont conservées.");
        }
        // The trimmed PG_VERSION must read exactly 16, and the baseline-imported marker must
        // exist.
        string version = Path.Combine(data, "database", "PG_VERSION");
        if (!File.Exists(version) || File.ReadAllText(version).Trim() != "16"
            || !File.Exists(Path.Combine(data, "baseline-imported")))
            throw new Exception("Cette préparation de base est incomplète ou incompatible. Les données sont conservées ; contactez l’assistance.");
        string prepared = Path.Combine(data, "prepared-release.json");
        string[] releases = new[] {"2026.10.20261208.1","2026.10.20261209.2","2026.10.20261210.1","2026.10.20261210.2","2026.10.20261210.3"};
        // The prepared release must be in the fixed list above or pass UpdatedDataCompatible.
        if (!File.Exists(prepared) || (!releases.Contains(Read(prepared)["release"].ToString())
            && !UpdatedDataCompatible(data, Read(prepared)["release"].ToString())))
            throw new Exception("Cette entreprise correspond à une autre version. Les données sont conservées ; contactez l’assistance.");
        string identity = Path.Combine(data, "license", "installation.json");
        // The installation_id in the license folder must equal the one in native.json.
        if (!File.Exists(identity) || Read(identity)["installation_id"].ToString() != config["installation_id"].ToString())
            throw new Exception("L’identité de l’installation ne correspond pas. Les données sont conservées.");
        return true;
    }

    /// <summary>
    /// Accepts a release outside the fixed list only if it matches the pattern, equals
    /// installed.json's release, has a matching active sequence, and has a release.json in that
    /// sequence's folder naming the same release and the expected engine.
    /// </summary>
    private static bool UpdatedDataCompatible(string data, string release)
    {
        if (!Regex.IsMatch(release, @"^2026\.10\.\d{8}\.\d{1,2}$")) return false;
        string privateRoot = Path.Combine(data, "updates-private");
        string installed = Path.Combine(privateRoot, "installed.json");
        string active = Path.Combine(privateRoot, "active.json");
        if (!File.Exists(installed) || !File.Exists(active)
            || Read(installed)["release"].ToString() != release) return false;
        long sequence = Convert.ToInt64(Read(active)["sequence"]);
        string[] parts = release.Split('.');
        // The sequence is the third part times 100 plus the fourth. For example, parts 12345678
        // and 3 give 1234567803. The fourth part has at most two digits, so it always stays below
        // 100.
        if (sequence != long.Parse(parts[2]) * 100 + long.Parse(parts[3])) return false;
        string descriptor = Path.Combine(privateRoot, "releases", sequence.ToString(), "release.json");
        return File.Exists(descriptor)
            && Read(descriptor)["release"].ToString() == release
            && Read(descriptor)["engine"].ToString() == "windows-native-py312-pg16-v1";
    }

    /// <summary>
    /// Throws while native-release.json still exists in the install folder. Otherwise Main turns
    /// the result into exit code 2 (data passed validation) or 0.
    /// </summary>
    internal static bool Inspect(string root, string data)
    {
        if (File.Exists(Path.Combine(root, "native-release.json")))
            throw new Exception("Le logiciel est déjà présent. Désinstallez uniquement le programme avant de le réinstaller ; conservez les données.");
        return ValidateData(data);
    }

    internal static void Prepare(string root, string data)
    {
        if (!ValidateData(data)) return;
        File.WriteAllText(Path.Combine(root, "connection.json"), Json.Serialize(new Dictionary<string,object>{{"url", "http://localhost:" + Read(Path.Combine(data, "native.json"))["port"]}}), new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(data, "service-status.json"), Json.Serialize(new Dictionary<string,object>{{"state","stopped"},{"message","Le logiciel est réinstallé. Cliquez sur Démarrer pour retrouver votre entreprise."},{"progress",0}}), new UTF8Encoding(false));
    }
}

internal class NativeNetwork
{
    internal static bool PrivateIPv4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }

    internal static string[] Addresses()
    {
        try {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any))).ThenBy(n => n.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0 ? 0 : 1)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address)).Where(PrivateIPv4).Select(a => a.ToString()).Distinct().ToArray();
        } catch (NetworkInformationException) {
            return new string[0];
        }
    }

    internal static string ShareAddress(Dictionary<string,object> config, string[] addresses)
    {
        object value;
        if (!config.TryGetValue("network_enabled", out value) || !Convert.ToBoolean(value)) return "";
        string[] allowed = ((System.Collections.IEnumerable)config["hosts"]).Cast<object>().Select(x => x.ToString()).ToArray();
        string local = addresses.FirstOrDefault(x => allowed.Contains(x));
        return local == null ? "" : "http://" + local + ":" + config["port"];
    }

    internal static string FirewallArguments(string root, int port)
    {
        // Allows inbound TCP on this port only for caddy.exe under the install folder and only
        // from the local subnet, on the private and public profiles.
        return "advfirewall firewall add rule name=\"RenraRex Native - LAN\" dir=in action=allow program=\"" + Path.Combine(root, "caddy", "caddy.exe") + "\" protocol=TCP localport=" + port + " profile=private,public remoteip=localsubnet";
    }

    /// <summary>
    /// Both streams are read asynchronously before waiting, so netsh does not stall on a full pipe
    /// buffer. It throws if netsh has not exited within 30 seconds; otherwise it returns netsh's
    /// exit code.
    /// </summary>
    static int Run(string args)
    {
        using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"), args) { UseShellExecute = false, CreateNoWindow = true,RedirectStandardOutput = true,RedirectStandardError = true })) {
            Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(30000)) throw new Exception("Le pare-feu Windows n’a pas répondu.");
            output.Wait(); error.Wait();
            return process.ExitCode;
        }
    }

    internal static void Firewall(string root, string data)
    {
        var config = NativeInstallPolicy.Read(Path.Combine(data, "native.json"));
        // The delete's exit code is ignored. A rerun therefore replaces the rule instead of adding
        // another, and when network access is disabled the rule is just removed.
        Run("advfirewall firewall delete rule name=\"RenraRex Native - LAN\"");
        object value;
        if (config.TryGetValue("network_enabled", out value) && Convert.ToBoolean(value)
            && Run(FirewallArguments(root, Convert.ToInt32(config["port"]))) != 0)
            throw new Exception("L’accès réseau doit être autorisé dans le pare-feu Windows pour les réseaux privé et public, sur le réseau local uniquement.");
    }
}

internal class NativeSetup
{
    /// <summary>
    /// Exit codes are 0 for success, 2 when inspect finds valid data to keep, and 10 for any
    /// failure. Any argument count other than one fails.
    /// </summary>
    static int Main(string[] args)
    {
        try {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenraRex Native");
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenraRex");
            if (args.Length != 1) throw new Exception("Action d’installation manquante.");
            if (args[0] == "inspect") return NativeInstallPolicy.Inspect(root, data) ? 2 : 0;
            if (args[0] == "prepare") {
                NativeInstallPolicy.Prepare(root, data);
                // When native.json exists here, Prepare's ValidateData has passed, because its
                // absence is the only case in which ValidateData returns false.
                if (File.Exists(Path.Combine(data, "native.json"))) NativeNetwork.Firewall(root, data);
                return 0;
            }
            if (args[0] == "firewall") { NativeNetwork.Firewall(root, data); return 0; }
            throw new Exception("Action d’installation inconnue.");
        } catch (Exception e) {
            // Only exceptions of exactly type Exception, which carry the user-facing messages, are
            // printed unchanged. Subclasses such as a missing JSON key or an I/O error print the
            // generic message.
            Console.WriteLine(e.GetType() == typeof(Exception) ? e.Message : "La préparation de l’installation a échoué. Les données existantes sont conservées.");
            return 10;
        }
    }
}
