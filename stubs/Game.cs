// Stand-in for the game's own assemblies, which no registry serves: plain values that the host
// (the example or a test) sets. They compute nothing of the overlay's.
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public enum eFocusState { None, InLevel, ItemInDemo }

public static class FocusStateManager
{
    public static eFocusState CurrentState;
}

public class GuiManager
{
    public static GuiManager Current;
    public PlayerGuiLayer m_playerLayer;
}

public class PlayerGuiLayer
{
    public static PUI_TeammateStatusItem s_teammate;
    public PUI_Inventory Inventory;
    public PUI_LocalPlayerStatus m_playerStatus;
}

public class PUI_Inventory : Component
{
    public TextMeshPro m_headerTxt;
}

public class PUI_TeammateStatusItem
{
    public TextMeshProUGUI m_healthText;
}

public class PUI_LocalPlayerStatus
{
    public TextMeshPro m_healthText;
}

public enum InventorySlot { GearStandard, GearSpecial, GearClass }

public class Item
{
    public GameData.ItemDataBlock ItemDataBlock;
}

namespace CellMenu
{
    public class CM_PageMap : Component { }
}

namespace GameData
{
    public class ItemDataBlock
    {
        public string publicName;
        public InventorySlot inventorySlot;
        public bool GUIShowAmmoClip;
        public bool GUIShowAmmoPack;
        public bool GUIShowAmmoTotalRel;
        public bool GUIShowAmmoInfinite;
    }
}

namespace Player
{
    public class PlayerManager
    {
        public static PlayerManager Current;
        public static List<PlayerAgent> PlayerAgentsInLevel = new List<PlayerAgent>();
    }

    public class PlayerAgent
    {
        public string PlayerName;
        public bool IsLocallyOwned;
        public int PlayerSlotIndex;
        public bool Alive;
        public Dam_PlayerDamageBase Damage;
        public PlayerOwner Owner;
    }

    /// <summary>
    /// The network player behind an agent.
    /// </summary>
    public class PlayerOwner
    {
        public Color PlayerColor;
    }

    public class Dam_PlayerDamageBase
    {
        public float Health;
        public float HealthMax;
    }

    public static class PlayerBackpackManager
    {
        /// <summary>
        /// The backpack the host gave each owner.
        /// </summary>
        public static readonly Dictionary<PlayerOwner, PlayerBackpack> Backpacks = new Dictionary<PlayerOwner, PlayerBackpack>();

        public static PlayerBackpack GetBackpack(PlayerOwner owner)
        {
            PlayerBackpack bp;
            return Backpacks.TryGetValue(owner, out bp) ? bp : null;
        }
    }

    public class PlayerBackpack
    {
        public PlayerAmmoStorage AmmoStorage;
        public List<BackpackItem> BackpackItems = new List<BackpackItem>();

        /// <summary>
        /// Finds the carried item whose data block names that slot.
        /// </summary>
        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item)
        {
            item = BackpackItems.Find(delegate (BackpackItem it) { return it.Instance.ItemDataBlock.inventorySlot == slot; });
            return item != null;
        }
    }

    public class BackpackItem
    {
        public Item Instance;
    }

    public class PlayerAmmoStorage
    {
        public InventorySlotAmmo ResourcePackAmmo;
        public Dictionary<InventorySlot, InventorySlotAmmo> SlotAmmo = new Dictionary<InventorySlot, InventorySlotAmmo>();
        public Dictionary<InventorySlot, int> ClipAmmo = new Dictionary<InventorySlot, int>();

        public InventorySlotAmmo GetInventorySlotAmmo(InventorySlot slot)
        {
            InventorySlotAmmo ammo;
            return SlotAmmo.TryGetValue(slot, out ammo) ? ammo : null;
        }

        public int GetClipAmmoFromSlot(InventorySlot slot)
        {
            int clip;
            return ClipAmmo.TryGetValue(slot, out clip) ? clip : 0;
        }
    }

    public class InventorySlotAmmo
    {
        public int BulletsInPack;
        public int BulletClipSize;
        public int BulletsMaxCap;
        public float AmmoInPack;
        public float AmmoMaxCap;
        public float RelInPack;
        public float BulletsRelInPack;
    }
}
