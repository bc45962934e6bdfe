// Starts the mod as example/ does (BepInEx loads the plugins, the game starts in its real order) and ends the
// world afterwards; plus small helpers the job tests share.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Collections.Generic;
using MelbeVik;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public sealed class Host : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "melbevik-tests", Guid.NewGuid().ToString("N"));
    public string ConfigPath => Path.Combine(Root, "config", Plugin.Id + ".cfg");
    public Plugin Plugin => Plugin.Instance;
    // Every BepInEx log line of this run.
    public static readonly List<string> Log = new List<string>();

    static Host() => Logger.Listeners.Add(new LogCapture());
    private sealed class LogCapture : ILogListener { public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.ToString()); }

    // config: text of an existing config file; plugins: extra plugin dlls (soft dependencies) loaded before the mod.
    // With start false only the plugins load; Start() then starts the game.
    public Host(string config = null, bool start = true, params string[] plugins)
    {
        Log.Clear();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        if (config != null) File.WriteAllText(ConfigPath, config);
        Chainloader.Initialize(Root);
        Chainloader.Start(new[] { "Jotunn.dll" }.Concat(plugins).Append("MelbeVik.dll").Select(f => Path.Combine(AppContext.BaseDirectory, f)).ToArray());
        if (start) Start();
    }

    public void Start()
    {
        Valheim.LoadGameData();
        Valheim.LoadScene();
    }

    public ConfigEntry<T> Entry<T>(string section, string key) =>
        Plugin.Config.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<T> entry) ? entry : throw new ArgumentException(section + "." + key);

    public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    public static T[] Live<T>(string prefab) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => Utils.GetPrefabName(c.gameObject) == prefab).ToArray();

    // Items of this prefab lying in the world, counted by stack.
    public static int Dropped(string prefab) => Live<ItemDrop>(prefab).Sum(d => d.m_itemData.m_stack);

    public static Player Player(Vector3 at, params (string item, int amount)[] items)
    {
        Player player = Valheim.SpawnPlayer(at);
        foreach (var (item, amount) in items) player.GetInventory().AddItem(Prefab(item), amount);
        return player;
    }

    public void Dispose()
    {
        if (Chainloader.ManagerObject) Object.DestroyImmediate(Chainloader.ManagerObject);
        Valheim.Shutdown();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
