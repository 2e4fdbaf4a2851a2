/*
 * Replaces one proxy directive in the server's runtime script, swapping the host placeholder for
 * the host-and-port placeholder, then restarts the service so the change is loaded. Main asks for
 * confirmation and passes Apply the install and data folders, plus Stop and Start callbacks for
 * the Windows service. Apply refuses while maintenance markers, a pending transaction or an active
 * update state exist. It then finds the script through RuntimeFile and saves the unpatched text
 * before writing. Each refusal is an Exception whose message Main shows unchanged.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

internal class NativeOriginRepair {
    /// <summary>
    /// Apply requires this exact text to occur exactly once in the runtime script.
    /// </summary>
    const string Before = "header_up Host {{http.request.host}}";
    /// <summary>
    /// If this is present and Before is absent, the script is treated as already patched and Apply
    /// returns false.
    /// </summary>
    const string After = "header_up Host {{http.request.hostport}}";

    /// <summary>
    /// Without updates-private\active.json, the script shipped in the install folder is used.
    /// Otherwise the release folder named by the active sequence is used: sequence 42 gives
    /// releases\42\native\runtime.py, but only if its release.json names the expected engine. A
    /// sequence of zero or below, or another engine, throws instead of falling back to the shipped
    /// copy.
    /// </summary>
    internal static string RuntimeFile(string root, string data) {
        string active = Path.Combine(data, "updates-private", "active.json");
        if (!File.Exists(active)) return Path.Combine(root, "native", "runtime.py");
        long sequence = Convert.ToInt64(NativeInstallPolicy.Read(active)["sequence"]);
        if (sequence <= 0) throw new Exception("La version active doit être vérifiée par l’assistance.");
        string release = Path.Combine(data, "updates-private", "releases", sequence.ToString());
        var descriptor = NativeInstallPolicy.Read(Path.Combine(release, "release.json"));
        if (descriptor["engine"].ToString() != "windows-native-py312-pg16-v1")
            throw new Exception("Cette version nécessite un autre programme de mise à niveau.");
        return Path.Combine(release, "native", "runtime.py");
    }

    /// <summary>
    /// Returns true when the script was patched and start was called, and false when After was
    /// already there. Every other outcome is an exception. All checks come before any write, so a
    /// refusal leaves the files and the service untouched.
    /// </summary>
    internal static bool Apply(string root, string data, Action stop, Action start) {
        if (!File.Exists(Path.Combine(root, "native-release.json")))
            throw new Exception("L’installation Windows native est introuvable.");
        // The false result, meaning no native.json and no data folders, is ignored here; only the
        // exceptions matter.
        NativeInstallPolicy.ValidateData(data);
        if (File.Exists(Path.Combine(data, "updates", "maintenance"))
            || File.Exists(Path.Combine(data, "recovery", "maintenance"))
            || File.Exists(Path.Combine(data, "updates-private", "transaction.json")))
            throw new Exception("Attendez la fin de la sauvegarde, restauration ou mise à jour en cours.");
        string status = Path.Combine(data, "updates", "status.json");
        if (File.Exists(status)) {
            object value;
            // A missing state key, or a state not in this list, lets the repair continue.
            if (NativeInstallPolicy.Read(status).TryGetValue("state", out value)
                && Array.IndexOf(new[]{"downloading","verifying","backing_up","installing","restarting","rolling_back"}, value.ToString()) >= 0)
                throw new Exception("Une mise à jour est en cours. Attendez sa fin.");
        }
        string file = RuntimeFile(root, data);
        string text = File.ReadAllText(file, Encoding.UTF8);
        if (!text.Contains(Before)) {
            if (text.Contains(After)) return false;
            throw new Exception("Ce programme ne reconnaît pas la configuration. Aucune modification n’a été effectuée.");
        }
        // Differing first and last positions mean Before occurs two or more times, and such a
        // script is refused.
        if (text.IndexOf(Before) != text.LastIndexOf(Before))
            throw new Exception("La configuration nécessite une vérification par l’assistance.");
        // Walks from the script's folder up to the drive root and refuses if any existing ancestor
        // is a reparse point such as a junction or symbolic link, because writing through it would
        // reach wherever the link points.
        for (string current = Path.GetDirectoryName(file); current != null; current = Path.GetDirectoryName(current)) {
            if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("Un lien de dossier empêche la correction sécurisée.");
        }
        // A UTC timestamp to the second plus a GUID keeps two runs within the same second in
        // separate folders.
        string backup = Path.Combine(data, "updates-private", "origin-fix", DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backup);
        // The copy is written before the service stops, so the original text survives even if
        // stopping or writing fails. UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(Path.Combine(backup, "runtime.py.before"), text, new UTF8Encoding(false));
        // If stop throws, Apply exits before the script is touched.
        stop();
        try {
            File.WriteAllText(file, text.Replace(Before, After), new UTF8Encoding(false));
            start();
        } catch {
            // The original text is written back and start is tried again before rethrowing. If
            // this second start fails, its exception replaces the first one.
            File.WriteAllText(file, text, new UTF8Encoding(false));
            start();
            throw;
        }
        return true;
    }
}

internal class FixUpdateOrigin {
    /// <summary>
    /// Stops the service only if it is not already stopped, then waits up to 110 seconds.
    /// WaitForStatus throws if that time runs out, which Apply sees as a failure before the write.
    /// </summary>
    static void Stop() {
        using (ServiceController s = new ServiceController("RenraRexNative")) {
            s.Refresh();
            if (s.Status != ServiceControllerStatus.Stopped) {
                s.Stop();
                s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(110));
            }
        }
    }
    /// <summary>
    /// Starts the service only from Stopped and waits up to 30 seconds for Running. A service in a
    /// pending state is left as it is.
    /// </summary>
    static void Start() {
        using (ServiceController s = new ServiceController("RenraRexNative")) {
            s.Refresh();
            if (s.Status == ServiceControllerStatus.Stopped) {
                s.Start();
                s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }
    /// <summary>
    /// Nothing runs unless the user presses OK. The folders are fixed under Program Files and
    /// ProgramData, and any exception's message is shown with a reminder to keep the data.
    /// </summary>
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        try {
            if (MessageBox.Show("Corriger le bouton Rechercher une mise à jour ?\n\nTerminez les saisies. Le serveur RenraRex sera redémarré. Vos données, documents, identifiants et licence seront conservés.", "RenraRex — Recherche des mises à jour", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                return;
            string root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenraRex Native"));
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenraRex");
            bool changed = NativeOriginRepair.Apply(root, data, Stop, Start);
            MessageBox.Show(changed ? "La correction est appliquée. Attendez le démarrage de RenraRex, puis cliquez à nouveau sur Rechercher une mise à jour." : "La correction est déjà présente. Rechargez la page de RenraRex.", "RenraRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception e) { MessageBox.Show(e.Message + "\nNe supprimez pas les données. Contactez l’assistance si nécessaire.", "RenraRex", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
