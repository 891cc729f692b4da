/*
 * Starts one shared game for every test and gives the tests helpers around it. The first Start
 * redirects console output into an in-memory log, builds the game, loads the built plug-ins
 * through the chainloader and runs start-up, and later calls return at once. RunHost runs a
 * separate host process on an edited copy of the plug-ins and returns what it printed, so the
 * shared game stays untouched. Test parallelization is turned off because all tests share this one
 * game and its log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One game for the test run: every built plug-in loaded by the chainloader, start-up played, output kept.</summary>
static class Started
{
    public static readonly string Root = FindRoot();
    public static readonly string Plugins = Path.Combine(Root, "build", "plugins");
    static readonly StringBuilder log = new StringBuilder();
    static bool started;

    static string FindRoot()
    {
        // Walks up one parent at a time from the test binaries' folder to the first folder that
        // holds Program.slnx.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Program.slnx"))) d = d.Parent;
        return d.FullName;
    }

    /// <summary>Everything the plug-ins and the game printed so far.</summary>
    public static string Log { get { Start(); return log.ToString(); } }

    public static void Start()
    {
        // The flag is set before start-up, so every later call returns at once and the game starts
        // only once per test run.
        if (started) return; started = true;
        // Output is redirected before the build and the plug-in load, so messages printed during
        // registration land in the log that tests search.
        Console.SetOut(new StringWriter(log));
        Game.Build();
        Chainloader.Load(Plugins, typeof(R2API.R2API).Assembly);
        Game.Start();
    }

    public static BaseUnityPlugin Plugin(string guid) { Start(); return Chainloader.PluginInfos[guid].Instance; }

    /// <summary>Calls a plug-in's private member, unwrapping what it throws.</summary>
    public static object Call(object target, string method, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        // Overloads are told apart only by parameter count. The first match wins, and First throws
        // if there is none.
        var m = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).First(x => x.Name == method && x.GetParameters().Length == args.Length);
        // A Type target means a static method, so it is called with a null instance. The catch
        // rethrows the inner exception with its own stack, so Assert.Throws sees the exception's
        // real type.
        try { return m.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    public static SkinDef[] Skins(string body) { Start(); return BodyCatalog.FindBodyPrefab(body).GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins; }
    /// <summary>
    /// Does not call Start, so it relies on an earlier call having started the game. The true
    /// argument lets it find the controller on an inactive child.
    /// </summary>
    public static SkinDef[] DisplaySkins(string body) => SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab(body)).displayPrefab.GetComponentInChildren<ModelSkinController>(true).skins;
    /// <summary>
    /// Gives -1 when no skin has that name.
    /// </summary>
    public static int SkinIndex(string body, string name) => Array.FindIndex(Skins(body), s => s.name == name);
    public static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Step(); }
    /// <summary>Destroys what a test spawned (a component stands for its GameObject) and lets the frame end.</summary>
    public static void Done(params UnityEngine.Object[] all) { foreach (var o in all) if (o) UnityEngine.Object.Destroy(o is Component c ? c.gameObject : o); Frames(1); }

    /// <summary>Runs the host on a copy of the built plug-ins, after change edits the copy; returns what it printed.</summary>
    public static string RunHost(Action<string> change)
    {
        var copy = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid().ToString("N"));
        foreach (var f in Directory.GetFiles(Plugins, "*", SearchOption.AllDirectories))
        {
            // Each file keeps its path relative to the plug-in folder, so change can address files
            // in the copy by the same relative paths.
            var to = Path.Combine(copy, Path.GetRelativePath(Plugins, f)); Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to);
        }
        change(copy);
        var dll = Directory.GetFiles(Path.Combine(Root, "example", "bin"), "example.dll", SearchOption.AllDirectories).First();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
        info.ArgumentList.Add(dll); info.ArgumentList.Add(copy);
        using var p = Process.Start(info);
        // Standard output is read asynchronously while standard error is drained, so neither pipe
        // can fill up and block the child process.
        var output = p.StandardOutput.ReadToEndAsync(); var errors = p.StandardError.ReadToEnd(); p.WaitForExit();
        Directory.Delete(copy, true);
        return output.Result + errors;
    }
}
