/*
 * Tests of repair-network-update-origin.cs on temporary folders: the repair job through Apply with
 * the program's own Stop and Start over the service stand-in from stubs/, then the refusals and
 * the restore that Apply rests on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

public class RepairTests : IDisposable {
    /// <summary>
    /// Before is the directive the repair looks for and After is what replaces it; every test
    /// builds its script text from these two.
    /// </summary>
    const string Before = "header_up Host {{http.request.host}}", After = "header_up Host {{http.request.hostport}}";
    /// <summary>
    /// The script holds exactly one Before line, so Text + Text gives two matches, which the
    /// refusal theory uses as the ambiguous case.
    /// </summary>
    const string Text = "reverse_proxy {\n    " + Before + "\n}\n";
    /// <summary>
    /// A Guid in "N" format is 32 hex digits with no hyphens, so each test instance gets its own
    /// folder, and Dispose removes it.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), root, data, service, script;

    /// <summary>
    /// This builds an installed layout: native-release.json marks the program as present, the
    /// service file starts as Stopped, and the script holds Text. AMissingInstallationIsRefused
    /// deletes the first of these to get its refusal.
    /// </summary>
    public RepairTests() {
        root = Path.Combine(temp, "RenraRex Native");
        data = Path.Combine(temp, "RenraRex");
        service = Path.Combine(temp, "services", "RenraRexNative");
        script = Path.Combine(root, "native", "runtime.py");
        SetupTests.Write(Path.Combine(root, "native-release.json"), "{}");
        SetupTests.Write(service, "Stopped");
        SetupTests.Write(script, Text);
        Directory.CreateDirectory(data);
        // ServiceController reads its status files from this folder, so the service file written
        // above is the one Stop and Start change. The variable is process-wide, and the
        // assembly-level CollectionBehavior in SetupTests.cs keeps tests from running at once.
        Environment.SetEnvironmentVariable("SERVICE_STATUS_DIR", Path.GetDirectoryName(service));
    }

    public void Dispose() { Directory.Delete(temp, true); }

    /// <summary>
    /// Binds a non-public static method of FixUpdateOrigin by name. The method must take no
    /// arguments and return void to match Action, or CreateDelegate throws.
    /// </summary>
    static Action Service(string name) {
        return (Action)Delegate.CreateDelegate(typeof(Action), typeof(FixUpdateOrigin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
    }

    /// <summary>
    /// Apply returns true when it changed the script and false when the script was already patched,
    /// as the first two facts show.
    /// </summary>
    bool Apply() { return NativeOriginRepair.Apply(root, data, Service("Stop"), Service("Start")); }

    /// <summary>
    /// Assert.Throws matches the exact type, so a refusal must be a plain Exception; a derived type
    /// fails the test.
    /// </summary>
    string Refusal() { return Assert.Throws<Exception>(() => Apply()).Message; }

    string OriginFix { get { return Path.Combine(data, "updates-private", "origin-fix"); } }

    [Fact]
    public void ApplyReplacesTheDirectiveSavesTheOriginalAndStartsTheService() {
        Assert.True(Apply());
        Assert.Equal(Text.Replace(Before, After), File.ReadAllText(script));
        string backup = Assert.Single(Directory.GetDirectories(OriginFix));
        // The backup folder name must be 14 digits, a hyphen and 32 lowercase hex digits, and it
        // holds the untouched text as runtime.py.before.
        Assert.Matches(@"^\d{14}-[0-9a-f]{32}$", Path.GetFileName(backup));
        Assert.Equal(Text, File.ReadAllText(Path.Combine(backup, "runtime.py.before")));
        // The status file reads Running after the repair, so the service ends started.
        Assert.Equal("Running", File.ReadAllText(service));
    }

    [Fact]
    public void AnAlreadyPatchedScriptIsLeftAsItIs() {
        File.WriteAllText(script, Text.Replace(Before, After));
        // An already patched script gives false, makes no backup folder and leaves the service
        // Stopped.
        Assert.False(Apply());
        Assert.False(Directory.Exists(OriginFix));
        Assert.Equal("Stopped", File.ReadAllText(service));
    }

    [Theory]
    [InlineData("reverse_proxy {\n}\n", "Ce programme ne reconnaît pas la configuration.")]
    [InlineData(Text + Text, "La configuration nécessite une vérification par l’assistance.")]
    public void AnUnexpectedScriptIsRefused(string text, string message) {
        File.WriteAllText(script, text);
        // StartsWith allows more text after the message. In both rows the script must be left byte
        // for byte as written.
        Assert.StartsWith(message, Refusal());
        Assert.Equal(text, File.ReadAllText(script));
    }

    /// <summary>
    /// A maintenance marker under updates or recovery, or a transaction.json, blocks the repair. A
    /// status.json blocks only while its state is installing; a failed state (null message) lets
    /// Apply succeed.
    /// </summary>
    [Theory]
    [InlineData("updates/maintenance", "", "Attendez la fin de la sauvegarde, restauration ou mise à jour en cours.")]
    [InlineData("recovery/maintenance", "", "Attendez la fin de la sauvegarde, restauration ou mise à jour en cours.")]
    [InlineData("updates-private/transaction.json", "{}", "Attendez la fin de la sauvegarde, restauration ou mise à jour en cours.")]
    [InlineData("updates/status.json", "{\"state\":\"installing\"}", "Une mise à jour est en cours. Attendez sa fin.")]
    [InlineData("updates/status.json", "{\"state\":\"failed\"}", null)]
    public void WorkInProgressRefusesTheRepair(string file, string text, string message) {
        SetupTests.Write(Path.Combine(data, file), text);
        if (message == null) Assert.True(Apply());
        else Assert.Equal(message, Refusal());
    }

    [Theory]
    [InlineData(42, "windows-native-py312-pg16-v1", null)]
    [InlineData(0, "windows-native-py312-pg16-v1", "La version active doit être vérifiée par l’assistance.")]
    [InlineData(42, "windows-native-py311-pg16-v1", "Cette version nécessite un autre programme de mise à niveau.")]
    public void RuntimeFileFollowsTheActiveRelease(long sequence, string engine, string message) {
        string release = Path.Combine(data, "updates-private", "releases", sequence.ToString());
        SetupTests.Write(Path.Combine(data, "updates-private", "active.json"), "{\"sequence\":" + sequence + "}");
        SetupTests.Write(Path.Combine(release, "release.json"), "{\"engine\":\"" + engine + "\"}");
        // With sequence 42 the script is expected at
        // data/updates-private/releases/42/native/runtime.py instead of under root; sequence 0 and
        // the other engine string are refused.
        if (message == null) Assert.Equal(Path.Combine(release, "native", "runtime.py"), NativeOriginRepair.RuntimeFile(root, data));
        else Assert.Equal(message, Assert.Throws<Exception>(() => NativeOriginRepair.RuntimeFile(root, data)).Message);
    }

    [Fact]
    public void ALinkedFolderAboveTheScriptIsRefused() {
        Directory.Move(Path.Combine(root, "native"), Path.Combine(temp, "elsewhere"));
        // ln -s puts a symbolic link where the native folder was, so the script path still
        // resolves but runs through a link. This needs ln on PATH.
        Process.Start("ln", "-s \"" + Path.Combine(temp, "elsewhere") + "\" \"" + Path.Combine(root, "native") + "\"").WaitForExit();
        Assert.Equal("Un lien de dossier empêche la correction sécurisée.", Refusal());
        Assert.Equal(Text, File.ReadAllText(script));
    }

    [Fact]
    public void AFailedStartWritesTheOriginalTextBack() {
        // The failing start is passed in place of the program's Start. Its exception must reach
        // the caller unchanged, and the script must hold the original text again.
        Assert.Throws<InvalidOperationException>(() => NativeOriginRepair.Apply(root, data, Service("Stop"), () => { throw new InvalidOperationException(); }));
        Assert.Equal(Text, File.ReadAllText(script));
    }

    [Fact]
    public void AMissingInstallationIsRefused() {
        File.Delete(Path.Combine(root, "native-release.json"));
        Assert.Equal("L’installation Windows native est introuvable.", Refusal());
    }
}
