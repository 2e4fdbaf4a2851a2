/*
 * Tests of setup.cs on temporary folders: the inspect, firewall and prepare jobs, the data rules
 * they rest on, and Main's exit codes. Main's data folder is fixed, so its tests expect
 * /usr/share/RenraRex to be absent. netsh.exe is the stand-in from stubs/, found beside the tests,
 * with its rules in a temporary file.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each test, so every test starts with an empty root and data
/// folder and its own rules file.
/// </summary>
public class SetupTests : IDisposable {
    /// <summary>
    /// The JSON is left without its closing brace so that Complete can append more members, such as
    /// ",\"network_enabled\":true", before closing it.
    /// </summary>
    const string Config = "{\"port\":8080,\"format\":1,\"db_password\":\"d\",\"redis_password\":\"r\",\"secret_key\":\"s\",\"installation_id\":\"id1\"";
    readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), root, data, rules;

    public SetupTests() {
        root = Path.Combine(temp, "RenraRex Native");
        data = Path.Combine(temp, "RenraRex");
        rules = Path.Combine(temp, "rules.txt");
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("NETSH_RULES", rules);
        // The test output folder goes first on PATH so that the netsh program built beside the
        // tests is the one that is found. NETSH_RULES above keeps its rules in this test's folder.
        Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose() { Directory.Delete(temp, true); }

    /// <summary>
    /// This helper is shared with RepairTests. It creates missing parent folders, so callers can
    /// write deep paths in one step.
    /// </summary>
    internal static void Write(string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Complete writes the full set of data files that ValidateData accepts. The license's
    /// installation_id must equal native.json's "id1", since the id2 row is refused.
    /// </summary>
    void Complete(string network = "") {
        Write(Path.Combine(data, "native.json"), Config + network + "}");
        Write(Path.Combine(data, "database", "PG_VERSION"), "16\n");
        Write(Path.Combine(data, "baseline-imported"), "");
        Write(Path.Combine(data, "prepared-release.json"), "{\"release\":\"2026.10.20261208.1\"}");
        Write(Path.Combine(data, "license", "installation.json"), "{\"installation_id\":\"id1\"}");
    }

    /// <summary>
    /// Assert.Throws matches the exact type, so only a plain Exception counts as a refusal.
    /// </summary>
    Exception Refusal(Action action) { return Assert.Throws<Exception>(action); }

    [Fact]
    public void InspectKeepsCompleteDataAndRefusesWhileTheProgramIsInstalled() {
        // With empty data Inspect returns false and with complete data it returns true. Once
        // native-release.json exists in root, it refuses even though the data is complete.
        Assert.False(NativeInstallPolicy.Inspect(root, data));
        Complete();
        Assert.True(NativeInstallPolicy.Inspect(root, data));
        Write(Path.Combine(root, "native-release.json"), "{}");
        Assert.StartsWith("Le logiciel est déjà présent.", Refusal(() => NativeInstallPolicy.Inspect(root, data)).Message);
    }

    [Theory]
    [InlineData("native.json", null, null, "Des données sont présentes mais leur configuration manque.")]
    [InlineData("native.json", "8080", "1023", "La configuration existante n’est pas compatible.")]
    [InlineData("native.json", "8080", "65536", "La configuration existante n’est pas compatible.")]
    [InlineData("native.json", "\"format\":1", "\"format\":2", "La configuration existante n’est pas compatible.")]
    [InlineData("native.json", "\"secret_key\":\"s\",", "", "La configuration existante est incomplète.")]
    [InlineData("native.json", "\"d\"", "\" \"", "La configuration existante est incomplète.")]
    [InlineData("database/PG_VERSION", "16", "15", "Cette préparation de base est incomplète ou incompatible.")]
    [InlineData("baseline-imported", null, null, "Cette préparation de base est incomplète ou incompatible.")]
    [InlineData("prepared-release.json", "20261208", "20261211", "Cette entreprise correspond à une autre version.")]
    [InlineData("license/installation.json", "id1", "id2", "L’identité de l’installation ne correspond pas.")]
    public void ValidateDataRefusesPartialOrMismatchedData(string file, string find, string replace, string message) {
        Complete();
        string path = Path.Combine(data, file);
        if (find == null) File.Delete(path); else File.WriteAllText(path, File.ReadAllText(path).Replace(find, replace));
        Assert.StartsWith(message, Refusal(() => NativeInstallPolicy.ValidateData(data)).Message);
    }

    /// <summary>
    /// The release strings and the engine string are compared as given; the rows below change one
    /// of them at a time.
    /// </summary>
    const string Release = "2026.10.20261211.4", Engine = "windows-native-py312-pg16-v1";

    /// <summary>
    /// A prepared release other than the one Complete writes is kept only if installed.json, the
    /// active sequence, and that sequence's release.json all agree. The first row passes; each
    /// other row breaks one part, including a leading zero in the middle part, sequence 2026121105
    /// instead of 2026121104, and a different engine.
    /// </summary>
    [Theory]
    [InlineData(Release, Release, 2026121104, Release, Engine, true)]
    [InlineData("2026.10.020261211.4", "2026.10.020261211.4", 2026121104, "2026.10.020261211.4", Engine, false)]
    [InlineData(Release, "2026.10.20261211.3", 2026121104, Release, Engine, false)]
    [InlineData(Release, Release, 2026121105, Release, Engine, false)]
    [InlineData(Release, Release, 2026121104, "2026.10.20261211.5", Engine, false)]
    [InlineData(Release, Release, 2026121104, Release, "windows-native-py311-pg16-v1", false)]
    public void AnUnlistedReleaseNeedsTheMatchingInstalledUpdate(string release, string installed, long sequence, string described, string engine, bool kept) {
        Complete();
        string updates = Path.Combine(data, "updates-private");
        Write(Path.Combine(data, "prepared-release.json"), "{\"release\":\"" + release + "\"}");
        Write(Path.Combine(updates, "installed.json"), "{\"release\":\"" + installed + "\"}");
        Write(Path.Combine(updates, "active.json"), "{\"sequence\":" + sequence + "}");
        // The release description sits in a folder named by the sequence number, so a wrong
        // sequence points at a folder that describes another release.
        Write(Path.Combine(updates, "releases", sequence.ToString(), "release.json"), "{\"release\":\"" + described + "\",\"engine\":\"" + engine + "\"}");
        if (kept) Assert.True(NativeInstallPolicy.ValidateData(data));
        else Assert.StartsWith("Cette entreprise correspond à une autre version.", Refusal(() => NativeInstallPolicy.ValidateData(data)).Message);
    }

    [Fact]
    public void FirewallKeepsOneRuleForTheConfiguredPort() {
        Write(Path.Combine(data, "native.json"), "{\"port\":8080,\"network_enabled\":true}");
        NativeNetwork.Firewall(root, data);
        // Running Firewall twice must still leave a single rule line. The tabs on both sides show
        // that localport and program sit between other name=value pairs.
        NativeNetwork.Firewall(root, data);
        string rule = Assert.Single(File.ReadAllLines(rules));
        Assert.Contains("\tlocalport=8080\t", rule);
        Assert.Contains("\tprogram=" + Path.Combine(root, "caddy", "caddy.exe") + "\t", rule);
    }

    /// <summary>
    /// Both an explicit false and an absent network_enabled count as off, and the rule added first
    /// must be gone afterwards.
    /// </summary>
    [Theory]
    [InlineData(",\"network_enabled\":false")]
    [InlineData("")]
    public void FirewallRemovesTheRuleWhenNetworkIsOff(string network) {
        Write(Path.Combine(data, "native.json"), "{\"port\":8080,\"network_enabled\":true}");
        NativeNetwork.Firewall(root, data);
        Write(Path.Combine(data, "native.json"), "{\"port\":8080" + network + "}");
        NativeNetwork.Firewall(root, data);
        Assert.Empty(File.ReadAllLines(rules));
    }

    [Fact]
    public void FirewallRefusalIsReportedWhenTheRuleCannotBeAdded() {
        // Port 70000 is outside the 1 to 65535 that the netsh program accepts, so the add fails
        // with exit code 1, and Firewall must turn that into this refusal.
        Write(Path.Combine(data, "native.json"), "{\"port\":70000,\"network_enabled\":true}");
        Assert.StartsWith("L’accès réseau doit être autorisé", Refusal(() => NativeNetwork.Firewall(root, data)).Message);
    }

    [Fact]
    public void PrepareWritesTheConnectionAndStoppedStatus() {
        Complete(",\"network_enabled\":true");
        NativeInstallPolicy.Prepare(root, data);
        NativeNetwork.Firewall(root, data);
        // The URL takes its port from native.json's 8080, and the service status starts at state
        // stopped with progress 0.
        Assert.Equal("{\"url\":\"http://localhost:8080\"}", File.ReadAllText(Path.Combine(root, "connection.json")));
        var status = NativeInstallPolicy.Read(Path.Combine(data, "service-status.json"));
        Assert.Equal("stopped", status["state"]);
        Assert.Equal(0, status["progress"]);
        Assert.Contains("\tlocalport=8080\t", Assert.Single(File.ReadAllLines(rules)));
    }

    /// <summary>
    /// Main is private, so it is called by reflection, with its output captured and the working
    /// folder set to temp. The finally block restores both, even when Main throws, which Invoke
    /// wraps in TargetInvocationException.
    /// </summary>
    string RunMain(out int code, params string[] args) {
        // Main uses a fixed data folder, so the results below hold only while that folder does not
        // exist on the test machine.
        Assert.False(Directory.Exists("/usr/share/RenraRex"), "Main's data folder must be absent for this test.");
        TextWriter console = Console.Out;
        string folder = Environment.CurrentDirectory;
        var output = new StringWriter();
        try {
            Console.SetOut(output);
            Environment.CurrentDirectory = temp;
            code = (int)typeof(NativeSetup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        } finally {
            Console.SetOut(console);
            Environment.CurrentDirectory = folder;
        }
        return output.ToString().Trim();
    }

    [Fact]
    public void PrepareWithoutDataWritesNothingAndLeavesTheFirewall() {
        // Prepare with no data must print nothing, exit with 0, add nothing to root, and leave the
        // existing rule file unchanged.
        Write(rules, "name=RenraRex Native - LAN\n");
        int code;
        Assert.Equal("", RunMain(out code, "prepare"));
        Assert.Equal(0, code);
        Assert.Empty(Directory.GetFileSystemEntries(root));
        Assert.Equal("name=RenraRex Native - LAN\n", File.ReadAllText(rules));
    }

    [Theory]
    [InlineData(new string[0], "Action d’installation manquante.")]
    [InlineData(new[] { "install" }, "Action d’installation inconnue.")]
    [InlineData(new[] { "inspect" }, "Le logiciel est déjà présent. Désinstallez uniquement le programme avant de le réinstaller ; conservez les données.")]
    [InlineData(new[] { "firewall" }, "La préparation de l’installation a échoué. Les données existantes sont conservées.")]
    public void MainPrintsTheMessageAndExitsTen(string[] args, string message) {
        // The file is written before every row. The inspect row expects the same message that
        // Inspect gives when this file is present in root.
        Write(Path.Combine(root, "native-release.json"), "{}");
        int code;
        Assert.Equal(message, RunMain(out code, args));
        // A missing or unknown action, a refusal and a failed step all give exit code 10, and each
        // prints its own message.
        Assert.Equal(10, code);
    }
}
