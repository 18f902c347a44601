using System;
using System.IO;
using BepInEx;
using Player;
using TeammateHUD;
using TMPro;
using UnityEngine;
using Xunit;

// The engine's, the game's and the plug-in's statics are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the loader's and the game's part for a test: clears what the last test left, loads the
/// plug-in over the settings file it is given, and sets up a level that the test then changes.
/// </summary>
static class Level
{
    public static StringWriter Log;
    public static string ConfigFile;

    public static void Load(string config = null, bool font = true)
    {
        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Object))) { UnityEngine.Object.Destroy(o); }
        PlayerManager.PlayerAgentsInLevel.Clear();
        TMP_Settings.defaultFontAsset = null;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "teammatehud-" + Guid.NewGuid());
        ConfigFile = Path.Combine(Paths.ConfigPath, "gtfo.teammatehud.cfg");
        if (config != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, config);
        }
        Log = new StringWriter();
        Console.SetOut(Log);
        new Plugin().Load();

        FocusStateManager.CurrentState = eFocusState.InLevel;
        PlayerManager.Current = new PlayerManager();
        NewHud(font ? new TMP_FontAsset { name = "hud" } : null);
    }

    /// <summary>
    /// The game's HUD: the inventory with its header, the local and the teammate health texts,
    /// the last holding the font.
    /// </summary>
    public static void NewHud(TMP_FontAsset font)
    {
        PlayerGuiLayer layer = new PlayerGuiLayer { Inventory = new GameObject("inventory").AddComponent<PUI_Inventory>() };
        layer.Inventory.m_headerTxt = new GameObject("header").AddComponent<TextMeshPro>();
        layer.m_playerStatus = new PUI_LocalPlayerStatus { m_healthText = new GameObject("local").AddComponent<TextMeshPro>() };
        PlayerGuiLayer.s_teammate = new PUI_TeammateStatusItem { m_healthText = new GameObject("teammate").AddComponent<TextMeshProUGUI>() };
        PlayerGuiLayer.s_teammate.m_healthText.font = font;
        GuiManager.Current = new GuiManager { m_playerLayer = layer };
    }

    /// <summary>
    /// A player in the level with health out of 100 and a backpack holding an empty ammo storage.
    /// </summary>
    public static PlayerAgent Player(string name, int slot, float health, bool local = false)
    {
        PlayerAgent p = new PlayerAgent { PlayerName = name, PlayerSlotIndex = slot, IsLocallyOwned = local, Alive = true };
        p.Damage = new Dam_PlayerDamageBase { Health = health, HealthMax = 100f };
        p.Owner = new PlayerOwner { PlayerColor = new Color(0.1f * slot, 0.5f, 0.9f, 0.5f) };
        PlayerBackpackManager.Backpacks[p.Owner] = new PlayerBackpack { AmmoStorage = new PlayerAmmoStorage() };
        PlayerManager.PlayerAgentsInLevel.Add(p);
        return p;
    }

    public static PlayerBackpack Pack(PlayerAgent p) { return PlayerBackpackManager.GetBackpack(p.Owner); }

    public static void Carry(PlayerAgent p, string name, InventorySlot slot = InventorySlot.GearStandard)
    {
        GameData.ItemDataBlock db = new GameData.ItemDataBlock { publicName = name, inventorySlot = slot };
        Pack(p).BackpackItems.Add(new BackpackItem { Instance = new Item { ItemDataBlock = db } });
    }

    public static void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.05f) { Host.Step(0.05f); }
    }

    public static GameObject Canvas
    {
        get { return Array.Find(Resources.FindObjectsOfTypeAll(typeof(GameObject)), delegate (UnityEngine.Object o) { return o.name == "TeammateHUD_Canvas"; }) as GameObject; }
    }

    public static GameObject Row(int i) { return Canvas.transform.Find("rows/row" + i).gameObject; }

    public static TextMeshProUGUI Text(int row, string cell) { return Row(row).transform.Find(cell).gameObject.GetComponent<TextMeshProUGUI>(); }

    public static int Count(string logged) { return Log.ToString().Split(logged).Length - 1; }
}
