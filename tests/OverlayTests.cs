/*
 * Tests the overlay end to end through Level, which reloads the plug-in and resets the HUD, and
 * through Host frames that run Update. Each test sets the game's values, steps time, then reads
 * the built canvas by child names such as "rows/row0/hp". They cover the toggle key and its
 * fallback, the build and font source, settings limits, when the canvas shows, and the row, ammo
 * and resource cells. A final test covers recovery after the game's HUD is destroyed. Log lines
 * are counted from Level.Log to check that messages are not repeated.
 */
using CellMenu;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class OverlayTests
{
    /// <summary>
    /// The exact colours the overlay is expected to paint. Assert.Equal compares the Color fields
    /// one by one, so these floats must match exactly.
    /// </summary>
    static readonly Color White = new Color(0.93f, 0.93f, 0.90f, 1f);
    static readonly Color Amber = new Color(0.91f, 0.70f, 0.33f, 1f);
    static readonly Color Red = new Color(0.89f, 0.38f, 0.33f, 1f);
    static readonly Color Grey = new Color(0.62f, 0.62f, 0.60f, 1f);
    static readonly Color Cyan = new Color(0.41f, 0.75f, 0.83f, 1f);

    /// <summary>
    /// A key counts only for the frame that follows it, so every press needs this one step to be
    /// seen.
    /// </summary>
    static void Press(KeyCode key)
    {
        Host.PressKey(key);
        Host.Step(0.05f);
    }

    [Fact]
    public void Toggle_KeyHidesAndShowsOnlyInLevelAndFallsBackToF8()
    {
        Level.Load();
        // The canvas has to exist before a press can hide it.
        Level.Run(0.2f);
        Press(KeyCode.X);
        Assert.False(Level.Canvas.activeSelf);
        Assert.Equal(1, Level.Count("manual toggle -> False"));
        Press(KeyCode.X);
        Assert.True(Level.Canvas.activeSelf);

        // With focus None a press leaves the canvas shown, while with ItemInDemo the same press
        // ends with it hidden.
        FocusStateManager.CurrentState = eFocusState.None;
        Press(KeyCode.X);
        Assert.True(Level.Canvas.activeSelf);
        FocusStateManager.CurrentState = eFocusState.ItemInDemo;
        Press(KeyCode.X);
        Assert.False(Level.Canvas.activeSelf);

        // The key name is read case-insensitively: "f9" works as F9.
        Level.Load("[Display]\nToggleKey = f9\n[Meta]\nConfigVersion = 5\n");
        Level.Run(0.2f);
        Press(KeyCode.F9);
        Assert.False(Level.Canvas.activeSelf);

        // An unknown key name falls back to F8.
        Level.Load("[Display]\nToggleKey = Nope\n[Meta]\nConfigVersion = 5\n");
        Level.Run(0.2f);
        Press(KeyCode.F8);
        Assert.False(Level.Canvas.activeSelf);
    }

    [Fact]
    public void Build_MakesFourHiddenRowsAndTheHeaderWithTheHudFont()
    {
        Level.Load();
        Level.Run(0.05f);
        Assert.True(Level.Canvas.activeSelf);
        // With no teammates yet, all four rows exist but start inactive.
        for (int i = 0; i < 4; i++) { Assert.False(Level.Row(i).activeSelf); }
        Assert.Null(Level.Canvas.transform.Find("rows/row4"));
        string[] header = { "HP", "PRI", "SEC", "TOOL", "RES" };
        for (int i = 0; i < 5; i++) { Assert.Equal(header[i], Level.Canvas.transform.Find("rows/h" + i).gameObject.GetComponent<TextMeshProUGUI>().text); }
        Assert.Same(PlayerGuiLayer.s_teammate.m_healthText.font, Level.Text(0, "name").font);
    }

    [Fact]
    public void Build_WaitsForAFontAndBorrowsTeammateThenLocalThenHeaderThenDefault()
    {
        // With no font on any source, no canvas is built even after half a second, and the warning
        // is logged once rather than every frame.
        Level.Load(null, false);
        Level.Run(0.5f);
        Assert.Null(Level.Canvas);
        Assert.Equal(1, Level.Count("HUD font not found"));

        // For each pass, sources from index 3 down to first get fonts, and the last one set is the
        // expected font. For example, with first = 1 the default gets font3, the header font2 and
        // the local text font1, with the teammate text left empty, so font1 must win. Together the
        // passes fix the order: teammate, local, header, default.
        for (int first = 0; first < 4; first++)
        {
            // The first pass reuses the load above, whose canvas was never built.
            if (first > 0) { Level.Load(null, false); }
            PlayerGuiLayer layer = GuiManager.Current.m_playerLayer;
            TMP_Text[] sources = { PlayerGuiLayer.s_teammate.m_healthText, layer.m_playerStatus.m_healthText, layer.Inventory.m_headerTxt };
            TMP_FontAsset expected = null;
            for (int i = 3; i >= first; i--)
            {
                expected = new TMP_FontAsset { name = "font" + i };
                if (i < 3) { sources[i].font = expected; } else { TMP_Settings.defaultFontAsset = expected; }
            }
            Level.Run(0.05f);
            Assert.Same(expected, Level.Text(0, "name").font);
        }
    }

    [Fact]
    public void Build_ShapesTheCanvasFromTheSettingsWithinTheirLimits()
    {
        // The Scale, FontSize and RowHeight values here lie outside their limits, so the asserts
        // below check the values the overlay limits them to.
        Level.Load("[Display]\nShowHeaders = false\nScale = 3\nFontSize = 2\nRowHeight = 5\nOffsetX = 10\nOffsetY = 20\nOpacity = 0.5\n[Meta]\nConfigVersion = 5\n");
        Level.Run(0.05f);
        Assert.Null(Level.Canvas.transform.Find("rows/h0"));
        Assert.Equal(0.5f, Level.Canvas.GetComponent<CanvasGroup>().alpha);
        Vector2 offset = ((RectTransform)Level.Canvas.transform.Find("rows")).anchoredPosition;
        // The offset is not multiplied by Scale, and Y is negated so that OffsetY 20 moves the
        // rows 20 down from the top.
        Assert.Equal(new Vector2(10f, -20f), offset);
        // These are the values the overlay makes from the limited settings: row 1 at -14, font
        // size 6 and a bar background 212 wide.
        Assert.Equal(-14f, ((RectTransform)Level.Row(1).transform).anchoredPosition.y);
        Assert.Equal(6f, Level.Text(0, "name").fontSize);
        Assert.Equal(212f, Level.Row(0).transform.Find("barbg").gameObject.GetComponent<RawImage>().rectTransform.sizeDelta.x);
    }

    [Fact]
    public void Visibility_FollowsTheInventoryTheMapAndThePlayerManager()
    {
        Level.Load();
        Level.Run(0.05f);
        GameObject inventory = GuiManager.Current.m_playerLayer.Inventory.gameObject;
        inventory.SetActive(false);
        Host.Step(0.05f);
        Assert.False(Level.Canvas.activeSelf);
        // The log gives the reason for hiding, and it is written once for the change, not once per
        // frame.
        Assert.Equal(1, Level.Count("visible=False (gameHud=False map=False)"));
        inventory.SetActive(true);
        Host.Step(0.05f);
        Assert.True(Level.Canvas.activeSelf);

        GameObject map = new GameObject("map");
        map.AddComponent<CM_PageMap>();
        // An active CM_PageMap hides the canvas only after 3.2 seconds of frames, yet hiding it
        // again brings the canvas back after one frame.
        Level.Run(3.2f);
        Assert.False(Level.Canvas.activeSelf);
        map.SetActive(false);
        Host.Step(0.05f);
        Assert.True(Level.Canvas.activeSelf);

        PlayerManager manager = PlayerManager.Current;
        PlayerManager.Current = null;
        Host.Step(0.05f);
        Assert.False(Level.Canvas.activeSelf);
        PlayerManager.Current = manager;
        Host.Step(0.05f);
        Assert.True(Level.Canvas.activeSelf);
    }

    [Fact]
    public void Rows_ShowTeammatesInSlotOrderWithTheirColourAndHealth()
    {
        Level.Load();
        // Players are added out of slot order, with the local one among them, so the rows must
        // sort teammates by slot and leave out the local player.
        PlayerAgent c = Level.Player("C", 3, 29f);
        Level.Player("Me", 0, 100f, true);
        PlayerAgent a = Level.Player("A", 1, 60f);
        Level.Player("B", 2, 30f);
        Level.Run(0.5f);

        Assert.Equal("A", Level.Text(0, "name").text);
        Assert.Equal("B", Level.Text(1, "name").text);
        Assert.Equal("C", Level.Text(2, "name").text);
        Assert.False(Level.Row(3).activeSelf);
        Color colour = a.Owner.PlayerColor;
        // Level.Player gives colours alpha 0.5, while the name and square are expected fully
        // opaque.
        colour.a = 1f;
        Assert.Equal(colour, Level.Text(0, "name").color);
        Assert.Equal(colour, Level.Row(0).transform.Find("sq").gameObject.GetComponent<RawImage>().color);
        Assert.Equal("60%", Level.Text(0, "hp").text);
        RawImage bar = Level.Row(0).transform.Find("barfill").gameObject.GetComponent<RawImage>();
        // The bar fill is 106 wide at full health: 60 health out of 100 gives 63.6.
        Assert.Equal(106f * 0.6f, bar.rectTransform.sizeDelta.x, 3);
        Assert.Equal(White, bar.color);
        // 60 health is white, 30 amber and 29 red.
        Assert.Equal(Amber, Level.Text(1, "hp").color);
        Assert.Equal(Red, Level.Text(2, "hp").color);
        // The roster log line for A appears once across ten frames.
        Assert.Equal(1, Level.Count("roster[0] name=A"));

        // Being not Alive and having zero health both count as down: the row reads DOWN, the name
        // turns red and the bar empties.
        a.Alive = false;
        c.Damage.Health = 0f;
        Level.Run(0.2f);
        foreach (int row in new int[] { 0, 2 })
        {
            Assert.Equal("DOWN", Level.Text(row, "hp").text);
            Assert.Equal(Red, Level.Text(row, "name").color);
            Assert.Equal(0f, Level.Row(row).transform.Find("barfill").gameObject.GetComponent<RawImage>().rectTransform.sizeDelta.x);
        }
        // A player removed from the level frees their row, which goes inactive.
        PlayerManager.PlayerAgentsInLevel.Remove(c);
        Level.Run(0.2f);
        Assert.False(Level.Row(2).activeSelf);
    }

    [Fact]
    public void Ammo_ShowsEachSlotsFillOrWhyThereIsNone()
    {
        Level.Load();
        PlayerAgent a = Level.Player("A", 1, 100f);
        PlayerAmmoStorage store = Level.Pack(a).AmmoStorage;
        // A's primary fill 0.3 is a fraction and its special fill 55 is a percentage. Both show as
        // percent: 30% is amber and 55% white.
        store.SlotAmmo[InventorySlot.GearStandard] = new InventorySlotAmmo { BulletsMaxCap = 100, RelInPack = 0.3f };
        store.SlotAmmo[InventorySlot.GearSpecial] = new InventorySlotAmmo { BulletsMaxCap = 100, RelInPack = 55f };
        // RelInPack is 0 here, yet the expected 20% shows that the tool cell is worked out from
        // the bullet and clip counts instead.
        store.SlotAmmo[InventorySlot.GearClass] = new InventorySlotAmmo { BulletsInPack = 30, BulletClipSize = 20, BulletsMaxCap = 180, RelInPack = 0f };
        store.ClipAmmo[InventorySlot.GearClass] = 10;
        PlayerAgent b = Level.Player("B", 2, 100f);
        // A capacity of 0 shows as "∞". A special fill of 0.54 is still amber, one point below the
        // 55 that shows white.
        Level.Pack(b).AmmoStorage.SlotAmmo[InventorySlot.GearStandard] = new InventorySlotAmmo { RelInPack = 0.5f };
        Level.Pack(b).AmmoStorage.SlotAmmo[InventorySlot.GearSpecial] = new InventorySlotAmmo { BulletsMaxCap = 100, RelInPack = 0.54f };
        Level.Carry(b, "Bio Tracker", InventorySlot.GearClass);
        PlayerAgent c = Level.Player("C", 3, 100f);
        // With no ammo storage, all three ammo cells read "--".
        Level.Pack(c).AmmoStorage = null;
        Level.Run(0.2f);

        Assert.Equal("30%", Level.Text(0, "a1").text);
        Assert.Equal(Amber, Level.Text(0, "a1").color);
        Assert.Equal("55%", Level.Text(0, "a2").text);
        Assert.Equal(White, Level.Text(0, "a2").color);
        Assert.Equal("20%", Level.Text(0, "a3").text);
        Assert.Equal(Red, Level.Text(0, "a3").color);
        Assert.Equal("∞", Level.Text(1, "a1").text);
        Assert.Equal("54%", Level.Text(1, "a2").text);
        Assert.Equal(Amber, Level.Text(1, "a2").color);
        Assert.Equal("BIO", Level.Text(1, "a3").text);
        foreach (string cell in new string[] { "a1", "a2", "a3" }) { Assert.Equal("--", Level.Text(2, cell).text); }

        // BackpackItems[0] is B's bio tracker. Renamed, its tool cell follows GUIShowAmmoInfinite:
        // "∞" when the flag is set, empty when it is not.
        GameData.ItemDataBlock tool = Level.Pack(b).BackpackItems[0].Instance.ItemDataBlock;
        tool.publicName = "Mine Deployer";
        tool.GUIShowAmmoInfinite = true;
        Level.Run(0.2f);
        Assert.Equal("∞", Level.Text(1, "a3").text);
        tool.GUIShowAmmoInfinite = false;
        Level.Run(0.2f);
        Assert.Equal("", Level.Text(1, "a3").text);
    }

    [Fact]
    public void Resources_ShowTheMostCarriedPackTypeAndItsLevel()
    {
        Level.Load();
        PlayerAgent a = Level.Player("A", 1, 100f);
        // A carries one Ammo Pack and one MediPack, and the tie gives AM. The number 3 follows the
        // resource level 0.6, not the count of packs carried.
        Level.Carry(a, "Ammo Pack");
        Level.Carry(a, "MediPack");
        Level.Pack(a).AmmoStorage.ResourcePackAmmo = new InventorySlotAmmo { RelInPack = 0.6f };
        PlayerAgent b = Level.Player("B", 2, 100f);
        Level.Carry(b, "Ammo Pack");
        Level.Carry(b, "Tool Refill");
        Level.Carry(b, "Tool Refill");
        // RelInPack is left at 0 here, so B's 2 has to come from AmmoInPack and AmmoMaxCap.
        Level.Pack(b).AmmoStorage.ResourcePackAmmo = new InventorySlotAmmo { AmmoInPack = 40f, AmmoMaxCap = 100f };
        PlayerAgent c = Level.Player("C", 3, 100f);
        Level.Carry(c, "Disinfection Pack");
        Level.Pack(c).AmmoStorage.ResourcePackAmmo = new InventorySlotAmmo { RelInPack = 0.05f };
        Level.Run(0.2f);

        Assert.Equal("AM 3", Level.Text(0, "res").text);
        Assert.Equal(Red, Level.Text(0, "res").color);
        Assert.Equal("TO 2", Level.Text(1, "res").text);
        Assert.Equal(Cyan, Level.Text(1, "res").color);
        Assert.Equal("DI 1", Level.Text(2, "res").text);

        // A level of 0 empties the cell even though packs are still carried. No packs at all also
        // empties it and turns it grey.
        Level.Pack(a).AmmoStorage.ResourcePackAmmo.RelInPack = 0f;
        Level.Pack(b).BackpackItems.Clear();
        Level.Run(0.2f);
        Assert.Equal("", Level.Text(0, "res").text);
        Assert.Equal("", Level.Text(1, "res").text);
        Assert.Equal(Grey, Level.Text(1, "res").color);
    }

    [Fact]
    public void ErrorRecovery_RebuildsOverANewHudAndWarnsAtMostOnceInFiveSeconds()
    {
        Level.Load();
        Level.Player("A", 1, 100f);
        // Running past five seconds first means the warning window is open, so the first error
        // below is logged.
        Level.Run(5.1f);
        for (int change = 0; change < 2; change++)
        {
            // Destroying the HUD objects the overlay holds makes its next use of them throw, which
            // the overlay reports and handles by dropping its canvas.
            UnityEngine.Object.Destroy(GuiManager.Current.m_playerLayer.Inventory.gameObject);
            UnityEngine.Object.Destroy(PlayerGuiLayer.s_teammate.m_healthText.gameObject);
            Level.NewHud(new TMP_FontAsset { name = "new" });
            Host.Step(0.05f);
            Assert.Null(Level.Canvas);
            // The log is not cleared between passes, so the second pass, only a quarter second
            // later, must add no second warning.
            Assert.Equal(1, Level.Count("update error"));
            // Within 0.2 s the overlay has rebuilt over the new HUD and filled A's row again.
            Level.Run(0.2f);
            Assert.Equal("A", Level.Text(0, "name").text);
            Assert.True(Level.Row(0).activeInHierarchy);
        }
    }
}
