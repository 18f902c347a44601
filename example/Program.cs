// The start: does the loader's and the game's part through the stand-ins in stubs/, then prints
// what the overlay would show.
using System;
using System.IO;
using BepInEx;
using GameData;
using Player;
using TeammateHUD;
using TMPro;
using UnityEngine;

static class Program
{
    static void Main()
    {
        // The loader's part: the settings folder, then the plug-in created and loaded.
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        // Paths.ConfigPath has to be set first, because the BasePlugin constructor builds the
        // settings file path from it when the plug-in is created here.
        new Plugin().Load();

        // The game's part: a level with its HUD, the local player and three teammates.
        FocusStateManager.CurrentState = eFocusState.InLevel;
        PlayerManager.Current = new PlayerManager();
        // The teammate health text carries a font, and OverlayTests shows that the overlay's texts
        // take this one. With no font anywhere the overlay builds no canvas, and FindCanvas below
        // would then find nothing.
        TextMeshProUGUI teammateHealth = new GameObject("teammate_health").AddComponent<TextMeshProUGUI>();
        teammateHealth.font = new TMP_FontAsset { name = "HUD font" };
        teammateHealth.fontSize = 20f;
        PlayerGuiLayer.s_teammate = new PUI_TeammateStatusItem { m_healthText = teammateHealth };
        GuiManager.Current = new GuiManager { m_playerLayer = new PlayerGuiLayer { Inventory = new GameObject("inventory").AddComponent<PUI_Inventory>() } };

        // Slot 0 is the locally owned player. The rows list only teammates (OverlayTests leaves
        // the local player out), so this one fills no row.
        AddPlayer("You", 0, true, new Color(1f, 1f, 1f, 1f), 100f, 0.8f, 0.9f, "Ammo Pack");
        // The special weapon's 57 is given as a percentage rather than a fraction. OverlayTests
        // shows both forms are read as percent: 0.3 gives 30% and 55 gives 55%.
        AddPlayer("Dauda", 1, false, new Color(0.2f, 0.6f, 1f, 1f), 85f, 0.42f, 57f, "Ammo Pack", "Ammo Pack", "MediPack");
        AddPlayer("Hackett", 2, false, new Color(0.3f, 0.9f, 0.3f, 1f), 40f, 0.8f, 0.25f, "MediPack", "MediPack");
        AddPlayer("Bishop", 3, false, new Color(0.9f, 0.8f, 0.2f, 1f), 15f, 0f, 0.6f, "Tool Refill");

        // Thirty frames of 1/30 s advance Time.time by one second. Each frame calls Update on the
        // overlay, which builds the canvas and fills its rows.
        for (int i = 0; i < 30; i++) { Host.Step(1f / 30f); }

        // Resources.FindObjectsOfTypeAll also returns inactive objects, so the canvas is found
        // even while hidden.
        GameObject canvas = FindCanvas();
        Console.WriteLine();
        // The header cells exist only while ShowHeaders is on, as OverlayTests checks.
        Transform header = canvas.transform.Find("rows/h0");
        if (header != null)
        {
            // Twelve blanks line the header up with the name column that each row starts with.
            string line = "".PadRight(12);
            // h0 to h4 hold HP, PRI, SEC, TOOL and RES.
            for (int i = 0; i < 5; i++) { line += canvas.transform.Find("rows/h" + i).gameObject.GetComponent<TextMeshProUGUI>().text.PadRight(8); }
            Console.WriteLine(line);
        }
        for (int i = 0; i < 4; i++)
        {
            Transform row = canvas.transform.Find("rows/row" + i);
            // Rows without a teammate stay inactive, so of the four rows only the three teammates
            // print.
            if (!row.gameObject.activeInHierarchy) { continue; }
            string line = Text(row, "name").PadRight(12);
            foreach (string cell in new string[] { "hp", "a1", "a2", "a3", "res" }) { line += Text(row, cell).PadRight(8); }
            Console.WriteLine(line);
        }
        Console.WriteLine();

        // X is the default toggle key written to the settings file. A pressed key counts only for
        // the next Host.Step, so the step below must follow before the canvas is read.
        Host.PressKey(KeyCode.X);
        Host.Step(1f / 30f);
        Console.WriteLine("After pressing X the overlay is " + (FindCanvas().activeSelf ? "shown" : "hidden"));
    }

    /// <summary>
    /// One player with full health capacity 100, a backpack whose main and special weapons are
    /// that full, a bio tracker in the tool slot, the named items carried and a resource pack
    /// three fifths full.
    /// </summary>
    static void AddPlayer(string name, int slot, bool local, Color color, float health, float primary, float special, params string[] items)
    {
        PlayerAgent agent = new PlayerAgent { PlayerName = name, PlayerSlotIndex = slot, IsLocallyOwned = local, Alive = true };
        agent.Damage = new Dam_PlayerDamageBase { Health = health, HealthMax = 100f };
        agent.Owner = new PlayerOwner { PlayerColor = color };
        PlayerAmmoStorage store = new PlayerAmmoStorage();
        // The standard slot's capacity is 300 bullets. OverlayTests shows a capacity of 0 gives
        // "∞" instead of a percentage.
        store.SlotAmmo[InventorySlot.GearStandard] = new InventorySlotAmmo { BulletsMaxCap = 300, RelInPack = primary };
        store.SlotAmmo[InventorySlot.GearSpecial] = new InventorySlotAmmo { BulletsMaxCap = 60, RelInPack = special };
        // Only RelInPack is set, so the resource cell's level comes from this 0.6.
        store.ResourcePackAmmo = new InventorySlotAmmo { RelInPack = 0.6f };
        PlayerBackpack backpack = new PlayerBackpack { AmmoStorage = store };
        // The bio tracker goes first and in the GearClass slot, so TryGetBackpackItem finds it for
        // the tool column, which OverlayTests expects to read "BIO".
        backpack.BackpackItems.Add(Carried("Bio Tracker", InventorySlot.GearClass));
        foreach (string item in items) { backpack.BackpackItems.Add(Carried(item, InventorySlot.GearStandard)); }
        // Backpacks are looked up by owner, so each agent needs its own PlayerOwner instance as
        // the key.
        PlayerBackpackManager.Backpacks[agent.Owner] = backpack;
        PlayerManager.PlayerAgentsInLevel.Add(agent);
    }

    /// <summary>
    /// Wraps a name and slot in an item data block. Every other flag keeps its default of false.
    /// </summary>
    static BackpackItem Carried(string name, InventorySlot slot)
    {
        return new BackpackItem { Instance = new Item { ItemDataBlock = new ItemDataBlock { publicName = name, inventorySlot = slot } } };
    }

    /// <summary>
    /// Matches by the overlay's canvas name and gives null when no canvas has been built.
    /// </summary>
    static GameObject FindCanvas()
    {
        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(GameObject)))
        {
            if (o.name == "TeammateHUD_Canvas") { return (GameObject)o; }
        }
        return null;
    }

    static string Text(Transform row, string child)
    {
        return row.Find(child).gameObject.GetComponent<TextMeshProUGUI>().text;
    }
}
