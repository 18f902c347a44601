/*
 * Draws an extra overlay panel that lists each teammate (every non-local player agent) with their
 * colour, name, health bar, three ammo readouts and a carried-resource tag, and hides it while the
 * map page is open or the game's inventory HUD is inactive. Update resolves the game's GUI layer
 * and inventory HUD, then builds the canvas once with Build, then calls Refresh at most every 0.1
 * s. Refresh reads player agents and backpacks and writes into the prebuilt Row widgets through
 * SetAmmo and SetResource. Any exception in Update tears everything down with ResetAll so the next
 * frame resolves and builds again from scratch.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using Player;
using GameData;
using TMPro;

namespace TeammateHUD
{
    public class TeammateHudBehaviour : MonoBehaviour
    {
        public TeammateHudBehaviour(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Set by Build and cleared by ResetAll; while false, Update calls Build again each frame
        /// until it succeeds.
        /// </summary>
        bool built;
        bool manualVisible = true;
        /// <summary>
        /// One-shot flags, each guarding a diagnostic log so it is written only the first time its
        /// condition is met.
        /// </summary>
        bool loggedRoster;
        bool loggedFont;
        bool loggedLocalAmmo;
        bool loggedRemoteAmmo;
        /// <summary>
        /// Last logged visibility state (1 drawing, 0 hidden); starting at -1 means the first frame
        /// always logs, whichever state it is in.
        /// </summary>
        int lastShow = -1;
        float lastRefresh;
        float lastErrLog;
        float lastMapScan;

        GameObject canvasGo;
        GameObject contentGo;
        TMP_FontAsset font;
        Material fontMat;
        PlayerGuiLayer layer;
        PUI_Inventory inventory;
        GameObject inventoryGo;
        /// <summary>
        /// Cached map page object, found by a slow scan in IsMapOpen; ResetAll leaves it in place.
        /// </summary>
        GameObject mapPage;

        static readonly Color ColWhite = new Color(0.93f, 0.93f, 0.90f, 1f);
        static readonly Color ColAmber = new Color(0.91f, 0.70f, 0.33f, 1f);
        static readonly Color ColRed = new Color(0.89f, 0.38f, 0.33f, 1f);
        static readonly Color ColGrey = new Color(0.62f, 0.62f, 0.60f, 1f);
        static readonly Color ColGreen = new Color(0.46f, 0.75f, 0.48f, 1f);
        static readonly Color ColCyan = new Color(0.41f, 0.75f, 0.83f, 1f);
        static readonly Color ColPurple = new Color(0.72f, 0.52f, 0.88f, 1f);

        /// <summary>
        /// One entry per display line, created in Build and reused on every refresh; emptied by
        /// ResetAll.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Keys already logged, so each item name, resource type or gear/slot pair is written to
        /// the log once per session.
        /// </summary>
        readonly HashSet<string> loggedItemNames = new HashSet<string>();
        readonly HashSet<string> loggedRes = new HashSet<string>();
        readonly HashSet<string> loggedGear = new HashSet<string>();

        static ManualLogSource Log { get { return Plugin.LogSource; } }

        /// <summary>
        /// Global UI scale from config, clamped to 0.4..2; every size and position in Build is
        /// multiplied by it, so a scale of 1.5 turns the 106-unit bar into 159 units.
        /// </summary>
        float S { get { return Mathf.Clamp(Plugin.Scale.Value, 0.4f, 2f); } }
        /// <summary>
        /// Font size and row height are floored at 6 and 14 so a tiny scale cannot make text or
        /// rows collapse.
        /// </summary>
        float Fs { get { return Mathf.Max(6f, Plugin.FontSize.Value * S); } }
        float RowH { get { return Mathf.Max(14f, Plugin.RowHeight.Value * S); } }
        /// <summary>
        /// Fixed number of teammate rows; teammates beyond the fourth are not shown.
        /// </summary>
        const int MAX_ROWS = 4;
        float BarW { get { return 106f * S; } }
        float BarH { get { return 9f * S; } }

        void Update()
        {
            try
            {
                bool focusOk = true;
                // The key toggle only reacts while in level or in the item demo; if reading the
                // focus state throws, focusOk stays true and the key still works.
                try { eFocusState st = FocusStateManager.CurrentState; focusOk = (st == eFocusState.InLevel || st == eFocusState.ItemInDemo); } catch { }

                // The key name is parsed every frame, so a changed config value takes effect
                // without rebuilding.
                if (focusOk && Input.GetKeyDown(ParseKey(Plugin.ToggleKey.Value)))
                {
                    manualVisible = !manualVisible;
                    Log.LogInfo("[TeammateHUD] manual toggle -> " + manualVisible);
                }

                // With no player manager only the canvas is hidden; the built UI and cached
                // references are kept for when players return.
                if (Player.PlayerManager.Current == null) { Hide(); return; }
                // Each of these steps returns early and is retried on the next frame, so the order
                // is layer, then inventory HUD, then Build.
                if (layer == null && !TryGetLayer()) { return; }

                if (inventoryGo == null && !ResolveHudRefs()) { return; }

                if (!built && !Build()) { return; }

                // Drawing needs three things at once: the user toggle on, the game's inventory HUD
                // active, and the map page closed.
                bool gameHud = inventoryGo != null && inventoryGo.activeInHierarchy;
                bool mapOpen = IsMapOpen();
                bool drawing = manualVisible && gameHud && !mapOpen;
                int state = drawing ? 1 : 0;
                if (lastShow != state)
                {
                    lastShow = state;
                    Log.LogInfo("[TeammateHUD] visible=" + drawing
                        + " (gameHud=" + gameHud + " map=" + mapOpen + ")");
                }

                // SetActive is only called when the state differs, so the canvas is not touched
                // every frame.
                if (canvasGo != null && canvasGo.activeSelf != drawing)
                { canvasGo.SetActive(drawing); }
                if (!drawing) { return; }

                // Refresh is throttled to ten times a second; for example with lastRefresh at
                // 12.00 a frame at 12.08 skips and one at 12.10 refreshes.
                if (Time.time - lastRefresh >= 0.1f)
                {
                    lastRefresh = Time.time;
                    Refresh();
                }
            }
            catch (Exception ex)
            {
                // Any failure drops all cached UI and references so the next frame starts over;
                // warnings are limited to one per 5 seconds to avoid flooding the log.
                ResetAll();
                if (Time.time - lastErrLog > 5f)
                {
                    lastErrLog = Time.time;
                    Log.LogWarning("[TeammateHUD] update error: " + ex);
                }
            }
        }

        void Hide()
        {
            if (canvasGo != null && canvasGo.activeSelf) { canvasGo.SetActive(false); }
        }

        /// <summary>
        /// Clears everything that Update checks in order (layer, inventory, built), so the next
        /// Update walks the full resolve-and-build path again; Destroy is wrapped in try so a
        /// teardown failure cannot throw out of the catch handler in Update.
        /// </summary>
        void ResetAll()
        {
            built = false;
            layer = null;
            inventory = null;
            inventoryGo = null;
            rows.Clear();
            try { if (canvasGo != null) { UnityEngine.Object.Destroy(canvasGo); } } catch { }
            canvasGo = null;
            contentGo = null;
        }

        /// <summary>
        /// Parses a Unity KeyCode name case-insensitively, so "f9" gives F9; an empty or
        /// unparseable name falls back to F8.
        /// </summary>
        static KeyCode ParseKey(string s)
        {
            KeyCode k;
            if (!string.IsNullOrEmpty(s) && Enum.TryParse(s, true, out k)) { return k; }
            return KeyCode.F8;
        }

        /// <summary>
        /// Caches the player GUI layer from the GUI manager; returns false if either is not
        /// available yet or access throws.
        /// </summary>
        bool TryGetLayer()
        {
            try
            {
                GuiManager gm = GuiManager.Current;
                if (gm == null) { return false; }
                layer = gm.m_playerLayer;
                return layer != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Takes the inventory HUD from the cached layer; its GameObject's active state is what
        /// Update later uses to decide whether the game HUD is showing.
        /// </summary>
        bool ResolveHudRefs()
        {
            try
            {
                if (layer == null) { return false; }
                inventory = layer.Inventory;
                inventoryGo = inventory != null ? inventory.gameObject : null;
                return inventoryGo != null;
            }
            catch (Exception ex)
            {
                Log.LogWarning("[TeammateHUD] resolve HUD refs failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates the whole overlay once: a screen-space canvas, a content rect anchored top-left
        /// at the configured offset, optional column headers, and MAX_ROWS hidden rows. It fails
        /// without creating anything when no font can be found, so Update retries it next frame.
        /// </summary>
        bool Build()
        {
            if (inventoryGo == null && !ResolveHudRefs()) { return false; }

            Material srcMat = null;
            float srcSize = 0f;
            font = FindFont(out srcMat, out srcSize);
            if (font == null)
            {
                if (!loggedFont) { loggedFont = true; Log.LogWarning("[TeammateHUD] HUD font not found"); }
                return false;
            }
            fontMat = srcMat;
            if (!loggedFont)
            {
                loggedFont = true;
                Log.LogInfo("[TeammateHUD] font=" + font.name + " srcSize=" + srcSize);
            }

            canvasGo = new GameObject("TeammateHUD_Canvas");
            Canvas rootCanvas = canvasGo.AddComponent<Canvas>();
            rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A very high sorting order keeps this overlay drawn above other screen-space canvases
            // with lower orders.
            rootCanvas.sortingOrder = 32000;
            CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match value of 1 scales purely by screen height against the 1080 reference, so at
            // 2160 pixels tall everything is drawn at twice the size.
            scaler.matchWidthOrHeight = 1f;
            // Opacity is read only here, so a changed value needs a rebuild to apply.
            canvasGo.AddComponent<CanvasGroup>().alpha = Mathf.Clamp01(Plugin.Opacity.Value);
            UnityEngine.Object.DontDestroyOnLoad(canvasGo);

            contentGo = new GameObject("rows");
            contentGo.transform.SetParent(canvasGo.transform, false);
            RectTransform cr = contentGo.AddComponent<RectTransform>();
            cr.anchorMin = new Vector2(0, 1);
            cr.anchorMax = new Vector2(0, 1);
            cr.pivot = new Vector2(0, 1);
            cr.sizeDelta = new Vector2(596f * S, 230f * S);
            // OffsetY is negated because the rect is anchored to the top edge and positive
            // anchored y goes up.
            cr.anchoredPosition = new Vector2(Plugin.OffsetX.Value, -Plugin.OffsetY.Value);

            float fs = Fs;

            if (Plugin.ShowHeaders.Value)
            {
                // Header x values are column centres, turned into left edges by subtracting half
                // the width; for HP 310 − 72/2 = 274, matching the hp text's x in each row, and
                // likewise PRI 338, SEC 390, TOOL 442, RES 482.
                string[] hdr = { "HP", "PRI", "SEC", "TOOL", "RES" };
                float[] hx = { 310f, 362f, 414f, 466f, 524f };
                float[] hw = { 72f, 48f, 48f, 48f, 84f };
                for (int i = 0; i < hdr.Length; i++)
                {
                    // yDown of −RowH + 2·S places the headers one row above the content top,
                    // nudged down by 2 scaled units, so they sit over the first row rather than on
                    // it.
                    TextMeshProUGUI h = MakeText(contentGo.transform, "h" + i, (hx[i] - hw[i] * 0.5f) * S,
                        -RowH + 2f * S, hw[i] * S, RowH, fs * 0.75f, TextAlignmentOptions.Center, new Color(ColGrey.r, ColGrey.g, ColGrey.b, 0.6f));
                    h.text = hdr[i];
                }
            }

            for (int i = 0; i < MAX_ROWS; i++)
            {
                Row r = new Row();
                r.go = new GameObject("row" + i);
                r.go.transform.SetParent(contentGo.transform, false);
                RectTransform rt = r.go.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(0, 1);
                rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);
                rt.sizeDelta = new Vector2(596f * S, RowH);
                // Rows are stacked downward by RowH; row 2 sits at −2·RowH from the content top.
                rt.anchoredPosition = new Vector2(0f, -i * RowH);

                // The square, bar background and bar fill are images centred vertically in the row
                // by MakeRaw; the fill is added after the background so it draws over it.
                r.square = MakeRaw(r.go.transform, "sq", 13f * S, RowH, 10f * S, 10f * S, Color.white);
                r.name = MakeText(r.go.transform, "name", 31f * S, 0f, 124f * S, RowH, fs, TextAlignmentOptions.Left, ColWhite);
                r.barBg = MakeRaw(r.go.transform, "barbg", 161f * S, RowH, BarW, BarH, new Color(0f, 0f, 0f, 0.65f));
                r.barFill = MakeRaw(r.go.transform, "barfill", 161f * S, RowH, BarW, BarH, ColWhite);
                r.hp = MakeText(r.go.transform, "hp", 274f * S, 0f, 72f * S, RowH, fs, TextAlignmentOptions.Center, ColWhite);
                r.ammoStd = MakeText(r.go.transform, "a1", 338f * S, 0f, 48f * S, RowH, fs, TextAlignmentOptions.Center, ColWhite);
                r.ammoSpl = MakeText(r.go.transform, "a2", 390f * S, 0f, 48f * S, RowH, fs, TextAlignmentOptions.Center, ColWhite);
                r.ammoCls = MakeText(r.go.transform, "a3", 442f * S, 0f, 48f * S, RowH, fs, TextAlignmentOptions.Center, ColWhite);
                r.res = MakeText(r.go.transform, "res", 482f * S, 0f, 84f * S, RowH, fs, TextAlignmentOptions.Center, ColWhite);
                // Rows start hidden and are only shown by Refresh when a teammate exists for that
                // index.
                r.go.SetActive(false);
                rows.Add(r);
            }

            built = true;
            Log.LogInfo("[TeammateHUD] UI built, scale=" + S);
            return true;
        }

        /// <summary>
        /// Borrows the font and material from an existing HUD text so the overlay matches the game
        /// style, trying the teammate health text, then the local health text, then the inventory
        /// header. If all fail, TextMeshPro's default font is returned with mat left null and
        /// srcSize 0, so MakeText keeps its own material.
        /// </summary>
        TMP_FontAsset FindFont(out Material mat, out float srcSize)
        {
            mat = null;
            srcSize = 0f;
            try
            {
                if (layer != null)
                {
                    PUI_TeammateStatusItem tm = PlayerGuiLayer.s_teammate;
                    if (tm != null)
                    {
                        TextMeshProUGUI tmp = tm.m_healthText;
                        if (tmp != null && tmp.font != null)
                        {
                            mat = tmp.fontSharedMaterial; srcSize = tmp.fontSize; return tmp.font;
                        }
                    }
                    PUI_LocalPlayerStatus ls = layer.m_playerStatus;
                    if (ls != null)
                    {
                        TextMeshPro tmp2 = ls.m_healthText;
                        if (tmp2 != null && tmp2.font != null)
                        {
                            mat = tmp2.fontSharedMaterial; srcSize = tmp2.fontSize; return tmp2.font;
                        }
                    }
                    PUI_Inventory inv = layer.Inventory;
                    if (inv != null)
                    {
                        TextMeshPro hdr = inv.m_headerTxt;
                        if (hdr != null && hdr.font != null)
                        {
                            mat = hdr.fontSharedMaterial; srcSize = hdr.fontSize; return hdr.font;
                        }
                    }
                }
            }
            catch (Exception ex) { Log.LogWarning("[TeammateHUD] hud font lookup failed: " + ex.Message); }
            try
            {
                TMP_FontAsset df = TMP_Settings.defaultFontAsset;
                if (df != null) { return df; }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reports whether the map page is active. Until the page has been found, a full scan of
        /// loaded objects of that type (inactive ones included) is run at most once every 3
        /// seconds, and the first one that casts to a Component is cached.
        /// </summary>
        bool IsMapOpen()
        {
            try
            {
                if (mapPage == null && Time.time - lastMapScan > 3f)
                {
                    lastMapScan = Time.time;
                    var found = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<CellMenu.CM_PageMap>());
                    if (found != null)
                    {
                        for (int i = 0; i < found.Length; i++)
                        {
                            UnityEngine.Object o = found[i];
                            if (o == null) { continue; }
                            Component c = o.TryCast<Component>();
                            if (c == null) { continue; }
                            mapPage = c.gameObject;
                            break;
                        }
                    }
                }
                // Any failure counts as map closed, so an error here never hides the HUD.
                return mapPage != null && mapPage.activeInHierarchy;
            }
            catch { return false; }
        }

        /// <summary>
        /// Collects non-null player agents, sorts local first then by slot index, logs diagnostics
        /// once, then removes the local player so only teammates remain in slot order. Row i shows
        /// teammate i; rows past the teammate count are hidden.
        /// </summary>
        void Refresh()
        {
            if (Player.PlayerManager.Current == null) { return; }
            var agents = Player.PlayerManager.PlayerAgentsInLevel;
            List<PlayerAgent> list = new List<PlayerAgent>();
            if (agents != null)
            {
                for (int i = 0; i < agents.Count; i++)
                {
                    PlayerAgent a = agents[i];
                    if (a != null) { list.Add(a); }
                }
            }
            // Sort key is (not local, slot): with agents in slots 2 (local), 0 and 3, the order
            // becomes 2, 0, 3 and after removing the local one rows show slots 0 and 3.
            list.Sort(delegate (PlayerAgent a, PlayerAgent b)
            {
                int ap = a.IsLocallyOwned ? 0 : 1;
                int bp = b.IsLocallyOwned ? 0 : 1;
                if (ap != bp) { return ap - bp; }
                return a.PlayerSlotIndex.CompareTo(b.PlayerSlotIndex);
            });

            PlayerAgent local = null;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].IsLocallyOwned) { local = list[i]; break; }
            }
            if (!loggedLocalAmmo && local != null)
            {
                loggedLocalAmmo = true;
                LogAmmoSet(local, "local");
            }
            // The local player is found before removal only so its ammo can be logged once.
            list.RemoveAll(delegate (PlayerAgent p) { return p.IsLocallyOwned; });

            if (!loggedRemoteAmmo && list.Count > 0)
            {
                loggedRemoteAmmo = true;
                LogAmmoSet(list[0], "remote");
            }

            if (!loggedRoster && list.Count > 0)
            {
                loggedRoster = true;
                for (int i = 0; i < list.Count; i++)
                {
                    PlayerAgent p = list[i];
                    string info = "[TeammateHUD] roster[" + i + "] name=" + p.PlayerName
                        + " local=" + p.IsLocallyOwned + " slot=" + p.PlayerSlotIndex + " alive=" + p.Alive;
                    try
                    {
                        Dam_PlayerDamageBase dmg = p.Damage;
                        if (dmg != null) { info += " hp=" + dmg.Health + "/" + dmg.HealthMax; }
                    }
                    catch { }
                    Log.LogInfo(info);
                }
            }

            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                if (i >= list.Count) { r.go.SetActive(false); continue; }
                PlayerAgent pa = list[i];
                r.go.SetActive(true);

                Color pcol = ColWhite;
                // Player colour falls back to white if the owner is missing or reading it throws;
                // alpha is forced to 1 so a translucent player colour still shows fully.
                try { if (pa.Owner != null) { pcol = pa.Owner.PlayerColor; } } catch { }
                pcol.a = 1f;
                r.square.color = pcol;
                r.name.text = pa.PlayerName;
                r.name.color = pcol;

                // Defaults of 0 and 1 apply when damage data cannot be read; hasDamage stays false
                // so such a player is not treated as down and instead shows 0%.
                float hp = 0f;
                float hpMax = 1f;
                bool hasDamage = false;
                try
                {
                    Dam_PlayerDamageBase dmg = pa.Damage;
                    if (dmg != null) { hp = dmg.Health; hpMax = dmg.HealthMax; hasDamage = true; }
                }
                catch { }
                // A near-zero max health is replaced by 1 to avoid dividing by zero below.
                if (hpMax <= 0.01f) { hpMax = 1f; }

                // Down means dead, or health read successfully and at or below 0.01; a downed row
                // shows DOWN in red, an empty bar, dashes for ammo and no resource, and skips the
                // rest of the loop body.
                bool down = !pa.Alive || (hasDamage && hp <= 0.01f);
                float pct = down ? 0f : Mathf.Clamp01(hp / hpMax);
                if (down)
                {
                    r.hp.text = "DOWN";
                    r.hp.color = ColRed;
                    r.name.color = ColRed;
                    r.barFill.rectTransform.sizeDelta = new Vector2(0f, BarH);
                    r.ammoStd.text = "-"; r.ammoSpl.text = "-"; r.ammoCls.text = "-";
                    r.ammoStd.color = ColGrey; r.ammoSpl.color = ColGrey; r.ammoCls.color = ColGrey;
                    r.res.text = "";
                    r.res.color = ColGrey;
                    continue;
                }

                // Health thresholds are fractions: 45 of 100 gives 0.45, which is below 0.6 but at
                // least 0.3, so the row shows "45%" in amber and the bar is 45% of BarW wide.
                Color col = pct >= 0.6f ? ColWhite : (pct >= 0.3f ? ColAmber : ColRed);
                r.hp.text = Mathf.RoundToInt(pct * 100f) + "%";
                r.hp.color = col;
                r.barFill.color = col;
                // The fill's pivot is on its left edge, so shrinking its width empties the bar
                // from the right.
                r.barFill.rectTransform.sizeDelta = new Vector2(Mathf.Max(0f, BarW * pct), BarH);

                PlayerBackpack bp = null;
                try { if (pa.Owner != null) { bp = PlayerBackpackManager.GetBackpack(pa.Owner); } } catch { }
                PlayerAmmoStorage store = bp != null ? bp.AmmoStorage : null;
                // Only the tool slot gets its item data, so SetAmmo can apply tool-specific
                // display rules; the primary and secondary slots always use the percentage path.
                GameData.ItemDataBlock toolDb = GetGearDataBlock(bp, InventorySlot.GearClass);
                SetAmmo(store, InventorySlot.GearStandard, r.ammoStd, null);
                SetAmmo(store, InventorySlot.GearSpecial, r.ammoSpl, null);
                SetAmmo(store, InventorySlot.GearClass, r.ammoCls, toolDb);
                SetResource(r, pa);
            }
        }

        /// <summary>
        /// Thresholds here take a 0..100 percentage, unlike the health colours which use a 0..1
        /// fraction: 40 gives amber, 25 red, 55 or more white.
        /// </summary>
        static Color AmmoColor(float pct)
        {
            if (pct < 30f) { return ColRed; }
            if (pct < 55f) { return ColAmber; }
            return ColWhite;
        }

        /// <summary>
        /// Writes one log line per weapon slot with every ammo figure the storage exposes, tagged
        /// local or remote; called once for each tag from Refresh.
        /// </summary>
        void LogAmmoSet(PlayerAgent a, string tag)
        {
            try
            {
                PlayerBackpack bp = a.Owner != null ? PlayerBackpackManager.GetBackpack(a.Owner) : null;
                PlayerAmmoStorage store = bp != null ? bp.AmmoStorage : null;
                if (store == null) { Log.LogInfo("[TeammateHUD] ammo[" + tag + "] store=null"); return; }
                InventorySlot[] slots = { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass };
                for (int i = 0; i < slots.Length; i++)
                {
                    InventorySlotAmmo iss = store.GetInventorySlotAmmo(slots[i]);
                    if (iss != null)
                    {
                        float clip = 0f;
                        try { clip = store.GetClipAmmoFromSlot(slots[i]); } catch { }
                        Log.LogInfo("[TeammateHUD] ammo[" + tag + "] slot=" + slots[i]
                            + " clip=" + clip + " pack=" + iss.BulletsInPack
                            + " clipSize=" + iss.BulletClipSize + " packMax=" + iss.BulletsMaxCap
                            + " ammoInPack=" + iss.AmmoInPack + " ammoMaxCap=" + iss.AmmoMaxCap
                            + " relInPack=" + iss.RelInPack + " bulletsRelInPack=" + iss.BulletsRelInPack);
                    }
                }
            }
            catch (Exception ex) { Log.LogWarning("[TeammateHUD] ammo log failed: " + ex.Message); }
        }

        /// <summary>
        /// Shows one slot's ammo as a percentage. Tool data, when given, can short-circuit to BIO,
        /// an infinity sign, or blank. Without ammo storage, or if anything throws, it shows "--"
        /// in grey.
        /// </summary>
        void SetAmmo(PlayerAmmoStorage store, InventorySlot slot, TextMeshProUGUI t, GameData.ItemDataBlock gearDb = null)
        {
            if (store == null) { t.text = "--"; t.color = ColGrey; return; }
            try
            {
                if (gearDb != null)
                {
                    LogGearOnce(gearDb, store, slot);
                    // The BIO check runs before the item's own display flags, so a matching tool
                    // shows BIO even if it is flagged as infinite.
                    if (IsBioTool(gearDb)) { t.text = "BIO"; t.color = ColWhite; return; }
                    if (gearDb.GUIShowAmmoInfinite) { t.text = "∞"; t.color = ColGrey; return; }
                    if (!gearDb.GUIShowAmmoClip && !gearDb.GUIShowAmmoPack && !gearDb.GUIShowAmmoTotalRel)
                    {
                        t.text = ""; t.color = ColGrey; return;
                    }
                }

                InventorySlotAmmo iss = store.GetInventorySlotAmmo(slot);
                // A slot with no ammo record or no capacity is shown as infinite.
                if (iss == null || iss.BulletsMaxCap <= 0) { t.text = "∞"; t.color = ColGrey; return; }
                float rel = iss.RelInPack;
                // RelInPack is treated as a fraction when at most 1.001 and as an already-scaled
                // percentage otherwise; 0.42 becomes 42, while 42 stays 42.
                float pct = rel <= 1.001f ? rel * 100f : rel;
                // When the pack value is empty or over 100, the percentage is rebuilt from clip
                // plus pack over clip size plus max pack: clip 20, pack 100, clip size 30, max 270
                // gives 120 / 300 = 40%, shown in amber.
                if (pct <= 0.01f || pct > 100f)
                {
                    float clip = 0f;
                    try { clip = store.GetClipAmmoFromSlot(slot); } catch { }
                    float total = iss.BulletClipSize + iss.BulletsMaxCap;
                    if (total > 0.01f) { pct = (clip + iss.BulletsInPack) / total * 100f; }
                }
                pct = Mathf.Clamp(pct, 0f, 100f);
                t.text = Mathf.RoundToInt(pct) + "%";
                t.color = AmmoColor(pct);
            }
            catch { t.text = "--"; t.color = ColGrey; }
        }

        /// <summary>
        /// Finds the item data for a backpack slot, first by direct slot lookup and then by
        /// scanning all backpack items for one whose data names that slot; returns null when
        /// neither finds one or both throw.
        /// </summary>
        static GameData.ItemDataBlock GetGearDataBlock(PlayerBackpack bp, InventorySlot slot)
        {
            if (bp == null) { return null; }
            try
            {
                BackpackItem bi;
                if (bp.TryGetBackpackItem(slot, out bi) && bi != null && bi.Instance != null)
                { return bi.Instance.ItemDataBlock; }
            }
            catch { }
            try
            {
                var items = bp.BackpackItems;
                if (items != null)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        BackpackItem it = items[i];
                        if (it == null || it.Instance == null) { continue; }
                        GameData.ItemDataBlock db = it.Instance.ItemDataBlock;
                        if (db != null && db.inventorySlot == slot) { return db; }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Matches by substring in the lower-cased public name, so any name containing "bio",
        /// "tracker" or "scan" counts; a missing name never matches.
        /// </summary>
        static bool IsBioTool(GameData.ItemDataBlock db)
        {
            try
            {
                string n = db.publicName;
                if (string.IsNullOrEmpty(n)) { return false; }
                string s = n.ToLowerInvariant();
                return s.Contains("bio") || s.Contains("tracker") || s.Contains("scan");
            }
            catch { return false; }
        }

        /// <summary>
        /// Logs a tool's display flags and ammo figures once per name and slot pair; HashSet.Add
        /// returning false means the pair was already logged.
        /// </summary>
        void LogGearOnce(GameData.ItemDataBlock db, PlayerAmmoStorage store, InventorySlot slot)
        {
            try
            {
                string n = db.publicName;
                // A null name is keyed as "?", so all unnamed items in the same slot share one log
                // entry.
                string key = (n == null ? "?" : n) + "|" + slot;
                if (!loggedGear.Add(key)) { return; }
                string info = "[TeammateHUD] tool gear slot=" + slot + " name=" + n
                    + " clip=" + db.GUIShowAmmoClip + " pack=" + db.GUIShowAmmoPack
                    + " rel=" + db.GUIShowAmmoTotalRel + " inf=" + db.GUIShowAmmoInfinite;
                try
                {
                    InventorySlotAmmo iss = store.GetInventorySlotAmmo(slot);
                    if (iss != null)
                    {
                        info += " ammoMaxCap=" + iss.BulletsMaxCap + " relInPack=" + iss.RelInPack
                            + " bulletsInPack=" + iss.BulletsInPack;
                    }
                }
                catch { }
                Log.LogInfo(info);
            }
            catch { }
        }

        /// <summary>
        /// Fills the resource column: counts backpack items by keywords in their lower-cased names,
        /// picks the most common category, and shows its code with a level from 1 to 6 based on the
        /// resource pack fill. The column is cleared first, so any early return leaves it blank.
        /// </summary>
        void SetResource(Row r, PlayerAgent a)
        {
            r.res.text = "";
            r.res.color = ColGrey;
            try
            {
                if (a.Owner == null) { return; }
                PlayerBackpack bp = PlayerBackpackManager.GetBackpack(a.Owner);
                if (bp == null) { return; }

                int nAmmo = 0, nHealth = 0, nTool = 0, nDisinf = 0;
                var items = bp.BackpackItems;
                if (items != null)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        BackpackItem it = items[i];
                        if (it == null) { continue; }
                        Item inst = it.Instance;
                        if (inst == null) { continue; }
                        GameData.ItemDataBlock db = inst.ItemDataBlock;
                        if (db == null) { continue; }
                        string nm = db.publicName;
                        if (string.IsNullOrEmpty(nm)) { continue; }
                        string s = nm.ToLowerInvariant();
                        string matched = null;
                        // Checks run in order and the first match wins, so a name containing both
                        // "ammo" and "med" counts only as ammo.
                        if (s.Contains("ammo")) { nAmmo++; matched = "AM"; }
                        else if (s.Contains("health") || s.Contains("med") || s.Contains("heal")) { nHealth++; matched = "HP"; }
                        else if (s.Contains("tool")) { nTool++; matched = "TO"; }
                        else if (s.Contains("disinfect") || s.Contains("disinf") || s.Contains("sanit")) { nDisinf++; matched = "DI"; }
                        if (matched != null && loggedItemNames.Add(nm + "|" + matched))
                        { Log.LogInfo("[TeammateHUD] resource item name=" + nm + " -> " + matched); }
                    }
                }

                string best = null;
                Color bestCol = ColGrey;
                int bestN = 0;
                // Only a strictly larger count replaces the current choice, so ties go to the
                // earlier category: one ammo item and one health item gives AM in red.
                if (nAmmo > 0) { best = "AM"; bestN = nAmmo; bestCol = ColRed; }
                if (nHealth > bestN) { best = "HP"; bestN = nHealth; bestCol = ColGreen; }
                if (nTool > bestN) { best = "TO"; bestN = nTool; bestCol = ColCyan; }
                if (nDisinf > bestN) { best = "DI"; bestN = nDisinf; bestCol = ColPurple; }
                if (best == null) { return; }

                float rel = 0f;
                try
                {
                    PlayerAmmoStorage store = bp.AmmoStorage;
                    if (store != null)
                    {
                        InventorySlotAmmo rp = store.ResourcePackAmmo;
                        if (rp != null)
                        {
                            rel = rp.RelInPack;
                            // If the relative fill reads as zero but a capacity exists, the fill
                            // is recomputed as in-pack over max capacity.
                            if (rel <= 0.0001f && rp.AmmoMaxCap > 0.01f)
                            { rel = rp.AmmoInPack / rp.AmmoMaxCap; }
                            // Logged once per category, not per player, so later players carrying
                            // the same category are not logged.
                            if (!loggedRes.Contains(best))
                            {
                                loggedRes.Add(best);
                                Log.LogInfo("[TeammateHUD] res type=" + best + " rel=" + rel
                                    + " inPack=" + rp.AmmoInPack + " maxCap=" + rp.AmmoMaxCap
                                    + " itemCount=" + bestN);
                            }
                        }
                    }
                }
                catch (Exception ex) { Log.LogWarning("[TeammateHUD] res ammo read failed: " + ex.Message); }

                // An empty or unreadable pack hides the tag entirely instead of showing a level.
                if (rel <= 0.001f) { return; }
                // The fill becomes a level by rounding fill × 5 and clamping to 1..6: a 0.62 fill
                // gives 3.1, shown as level 3; a full pack gives 5, and a tiny non-zero fill still
                // shows 1.
                int level = Mathf.Clamp(Mathf.RoundToInt(rel * 5f), 1, 6);
                r.res.text = best + " " + level;
                r.res.color = bestCol;
            }
            catch { }
        }

        /// <summary>
        /// Creates a text element anchored to the parent's top-left corner; yDown is a downward
        /// distance and is negated into anchored y. Word wrap is off so long names stay on one
        /// line, and raycasts are off so the overlay never catches mouse input.
        /// </summary>
        TextMeshProUGUI MakeText(Transform parent, string name, float x, float yDown,
            float w, float h, float size, TextAlignmentOptions align, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -yDown);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) { t.font = font; }
            if (fontMat != null) { t.fontSharedMaterial = fontMat; }
            t.fontSize = size;
            t.alignment = align;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
            t.color = color;
            return t;
        }

        /// <summary>
        /// Creates a solid-colour rectangle from Unity's white texture tinted by c. The pivot is
        /// left-middle and y is half the row height down, so the image is centred vertically in its
        /// row and grows rightward from x.
        /// </summary>
        RawImage MakeRaw(Transform parent, string name, float x, float rowH, float w, float h, Color c)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -rowH * 0.5f);
            RawImage img = go.AddComponent<RawImage>();
            img.texture = Texture2D.whiteTexture;
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Holds the widgets for one display line; Build creates them and Refresh only changes
        /// their text, colour, width and active state.
        /// </summary>
        class Row
        {
            public GameObject go;
            public RawImage square;
            public TextMeshProUGUI name;
            public RawImage barBg;
            public RawImage barFill;
            public TextMeshProUGUI hp;
            public TextMeshProUGUI ammoStd;
            public TextMeshProUGUI ammoSpl;
            public TextMeshProUGUI ammoCls;
            public TextMeshProUGUI res;
        }
    }
}
