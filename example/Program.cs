// The host example: loads the plug-in as the mod loader would, builds a small cult, runs frames and
// takes one typed command a line (see README).
using System;
using System.IO;
using System.Linq;
using BepInEx;
using FollowerTalk;
using StubHost;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        Frames.Reset();
        // The first argument chooses the configuration folder, otherwise example-config under the
        // working directory. It must be set before the plug-in is created, because
        // BaseUnityPlugin's constructor places its .cfg file under Paths.ConfigPath.
        Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "example-config");
        Directory.CreateDirectory(Paths.ConfigPath);
        Cult.CreateDefault();
        // The new object is active, so AddComponent runs the plug-in's Awake and OnEnable at once,
        // before any frame runs.
        new GameObject("FollowerTalk").AddComponent<Plugin>();
        Frames.Run(0.2f);
        Console.WriteLine("Followers: " + string.Join(", ", Cult.Followers.Select(f => f.Brain.Info.Name)) + ". Type a command, or quit.");
        string line;
        // ReadLine gives null at the end of input, so a piped script ends the session just as quit
        // does.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "quit") break;
            if (line.Length == 0) continue;
            try { Run(line); }
            catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
        }
        // Destroying the plug-in's object runs its OnDisable and OnDestroy inside the call, and
        // one more frame step follows before exit.
        UnityEngine.Object.Destroy(Plugin.Instance.gameObject);
        Frames.Step();
    }

    private static void Run(string line)
    {
        int space = line.IndexOf(' ');
        // Splits at the first space: "interact Anna" gives command "interact" and rest "Anna", and
        // a line with no space gives an empty rest.
        string command = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1);
        switch (command)
        {
            case "interact": Cult.Interact(Find(rest)); break;
            case "choose": Say(Cult.Choose(rest) ? null : "no such option"); break;
            case "type": Keyboard.Type(rest); break;
            // Each '+'-separated name is parsed as a KeyCode without regard to case; an unknown
            // name throws, and Main prints the message.
            case "key": Keyboard.Press(rest.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray()); break;
            // The invariant culture makes "0.5" parse the same in any locale.
            case "wait": Frames.Run(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); return;
            case "look": Look(); return;
            case "click": Say(Gui.Click(rest) || Menus.ClickButton(rest) ? null : "no such button"); break;
            // "field 2 hello" sets field 2 to "hello"; with nothing after the index, the field
            // gets an empty string.
            case "field": { int n = rest.IndexOf(' '); Gui.SetField(int.Parse(n < 0 ? rest : rest.Substring(0, n)), n < 0 ? "" : rest.Substring(n + 1)); break; }
            case "settings": Menus.ShowSettingsMenu(); Frames.Step(); Console.WriteLine(Menus.Settings()); return;
            // Splitting at the last space lets entry names hold spaces: "select Reply language 1"
            // picks index 1 of "Reply language".
            case "select": { int n = rest.LastIndexOf(' '); Say(Menus.Select(rest.Substring(0, n), int.Parse(rest.Substring(n + 1))) ? null : "no such entry"); break; }
            case "toggle": Say(Menus.Toggle(rest) ? null : "no such entry"); break;
            case "altar": Menus.OpenAltar(); break;
            case "prison": Menus.OpenPrison(Find(rest)); break;
            case "build": Say(Cult.Build(rest) == null ? "no such structure" : null); break;
            case "day": Cult.NextDay(); break;
            case "status": { Follower follower = Find(rest); Console.WriteLine(Cult.Status(follower) + ", grievance " + Plugin.Instance.Memory.Grievance(follower)); return; }
            case "notify":
            {
                // Any first word other than faith is taken as a relationship notification between
                // the second and third names.
                string[] names = rest.Split(' ');
                Console.WriteLine(names[0] == "faith" ? Menus.ShowFaithNotification(Find(names[1]).Brain.Info)
                    : Menus.ShowRelationshipNotification(Find(names[1]).Brain.Info, Find(names[2]).Brain.Info));
                break;
            }
            case "language": Menus.SetGameLanguage(rest); break;
            case "save": Cult.LoadSave(rest); break;
            default: Say("unknown command"); return;
        }
        // Commands that only print or already ran frames (wait, look, settings, status, unknown)
        // return before this; every other command ends with Frames.Run(0.1f).
        Frames.Run(0.1f);
    }

    private static Follower Find(string name) { return Cult.Find(name) ?? throw new ArgumentException("no follower named " + name); }

    private static void Say(string problem) { if (problem != null) Console.WriteLine("! " + problem); }

    private static void Look()
    {
        foreach (string shown in Convo.Describe()) Console.WriteLine(shown);
        Console.WriteLine(Menus.Describe());
        string[] wheel = Cult.WheelOptions();
        if (wheel != null) Console.WriteLine("Wheel: " + string.Join(" | ", wheel));
        // Empty labels are skipped; records of every other kind are listed even when their text is
        // empty.
        foreach (GuiRecord record in Gui.Records) if (!string.IsNullOrEmpty(record.Text) || record.Kind != "Label") Console.WriteLine("  " + record);
        Console.WriteLine("Inventory: " + Cult.InventoryText());
    }
}
