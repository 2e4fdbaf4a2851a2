/*
 * Stand-in for Windows' netsh.exe, which these machines lack: only the two firewall commands that
 * NativeNetwork runs, "advfirewall firewall delete rule name=..." and "advfirewall firewall add
 * rule name=... dir=... ...". The rules are kept in a plain text file, one rule a line and its
 * name=value pairs separated by tabs. The file is named by the NETSH_RULES environment variable,
 * else it is netsh-rules.txt in the working folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal class Netsh {
    static int Main(string[] args) {
        string store = Environment.GetEnvironmentVariable("NETSH_RULES") ?? "netsh-rules.txt";
        List<string> rules = File.Exists(store) ? File.ReadAllLines(store).ToList() : new List<string>();
        if (args.Length < 5 || args[0] != "advfirewall" || args[1] != "firewall" || (args[2] != "add" && args[2] != "delete")
            || args[3] != "rule" || args.Skip(4).Any(a => !a.Contains("=")))
            return Fail("The following command was not found: " + string.Join(" ", args) + ".");
        var values = args.Skip(4).ToDictionary(a => a.Substring(0, a.IndexOf('=')).ToLowerInvariant(), a => a.Substring(a.IndexOf('=') + 1));
        string name;
        if (!values.TryGetValue("name", out name) || name == "") return Fail("A rule name must be given.");
        if (args[2] == "delete") {
            if (rules.RemoveAll(r => r.Split('\t').Contains("name=" + name)) == 0) return Fail("No rules match the specified criteria.");
            File.WriteAllLines(store, rules);
            Console.WriteLine("Ok.");
            return 0;
        }
        int port = 1;
        if (!Known(values, "dir", true, "in", "out") || !Known(values, "action", true, "allow", "block", "bypass")
            || !Known(values, "protocol", false, "tcp", "udp", "any")
            || (values.ContainsKey("localport") && (!int.TryParse(values["localport"], out port) || port < 1 || port > 65535)))
            return Fail("A specified value is not valid: " + string.Join(" ", args.Skip(4)));
        rules.Add(string.Join("\t", values.Select(v => v.Key + "=" + v.Value)));
        File.WriteAllLines(store, rules);
        Console.WriteLine("Ok.");
        return 0;
    }

    static bool Known(Dictionary<string,string> values, string key, bool required, params string[] words) {
        string value;
        return values.TryGetValue(key, out value) ? words.Contains(value.ToLowerInvariant()) : !required;
    }

    static int Fail(string message) {
        Console.WriteLine(message);
        return 1;
    }
}
