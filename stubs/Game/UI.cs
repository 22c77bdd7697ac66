// Stand-in for the game's player UI, written from the mod's callers: windows, the radial menu, the progress
// window and the vehicle storage window print to the log instead of drawing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class XUi
{
    public LocalPlayerUI playerUI;
    public XUiM_PlayerInventory PlayerInventory;
}

public partial class XUiWindowGroup
{
    public XUiController Controller;
}

public partial class XUiController
{
    public XUi xui;
    public XUiWindowGroup WindowGroup { get; set; }
}

// One slot of a storage window.
public partial class XUiC_ItemStack : XUiController
{
    public int SlotIndex;

    // The game lets any stack swap into a free or matching slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSwap(ItemStack _stack)
    {
        // Unlike the game rule in the comment above, this stub does not check whether the slot is
        // free or whether the stack matches what is already there. Every non-null stack passes, so
        // DropOnSlot swaps into any storage slot.
        return _stack != null;
    }
}

public partial class XUiC_VehicleStorageWindowGroup : XUiController
{
    public EntityVehicle CurrentVehicleEntity { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpen() { Debug.Log("WINDOW storage opened for " + CurrentVehicleEntity.EntityName + " " + CurrentVehicleEntity.entityId); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClose() { Debug.Log("WINDOW storage closed for " + CurrentVehicleEntity.EntityName + " " + CurrentVehicleEntity.entityId); }

    // The player drops a stack from their backpack on a storage slot: the slot swaps it in if it can.
    public bool DropOnSlot(int _slot, int _backpackSlot)
    {
        var cell = new XUiC_ItemStack { xui = xui, SlotIndex = _slot, WindowGroup = new XUiWindowGroup { Controller = this } };
        Bag backpack = xui.playerUI.entityPlayer.bag;
        ItemStack held = backpack.GetSlots()[_backpackSlot];
        if (!cell.CanSwap(held)) return false;
        ItemStack there = CurrentVehicleEntity.bag.GetSlots()[_slot];
        CurrentVehicleEntity.bag.SetSlot(_slot, held, true);
        backpack.SetSlot(_backpackSlot, there == null ? ItemStack.Empty.Clone() : there, true);
        return true;
    }
}

public partial class XUiC_Radial : XUiController
{
    public delegate void CommandHandlerDelegate(XUiC_Radial _sender, int _commandIndex, RadialContextAbs _context);

    public abstract partial class RadialContextAbs
    {
    }

    public sealed class Entry
    {
        public int CommandIndex;
        public string Icon, Text;
        public float Angle;
    }

    private const int Slots = 12;
    public readonly List<Entry> Entries = new List<Entry>();
    private CommandHandlerDelegate handler;
    private RadialContextAbs context;

    // The game's own seated menu: the lights.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMenuData()
    {
        Entries.Clear();
        handler = handleMenuCommand;
        if (xui.playerUI.entityPlayer.AttachedToEntity is EntityVehicle)
        {
            CreateRadialEntry(0, "ui_game_symbol_light", "UIAtlas", string.Empty, "Headlights", false);
        }
        updateRadialButtonPositions();
    }

    public int currentEnabledEntriesCount() { return Entries.Count; }

    public void CreateRadialEntry(int _commandIndex, string _icon, string _atlas, string _text, string _selectionText, bool _highlighted)
    {
        if (Entries.Count < Slots) Entries.Add(new Entry { CommandIndex = _commandIndex, Icon = _icon, Text = _selectionText });
    }

    public void SetCommonData(GUI_2.UIUtils.ButtonIcon _controllerButton, CommandHandlerDelegate _handler, RadialContextAbs _context, int _preSelectedCommandIndex, bool _hasSpecialActionPriorToRadialVisibility)
    {
        handler = _handler;
        context = _context;
    }

    // Spreads the entries evenly around the circle.
    public void updateRadialButtonPositions()
    {
        for (int i = 0; i < Entries.Count; i++) Entries[i].Angle = 360f * i / Entries.Count;
    }

    public void Pick(int _commandIndex) { handler(this, _commandIndex, context); }

    public void handleMenuCommand(XUiC_Radial _sender, int _commandIndex, RadialContextAbs _context)
    {
        if (_commandIndex == 0 && xui.playerUI.entityPlayer.AttachedToEntity is EntityVehicle vehicle)
        {
            vehicle.IsHeadlightOn = !vehicle.IsHeadlightOn;
            Debug.Log("Headlights " + (vehicle.IsHeadlightOn ? "on" : "off"));
        }
    }
}

public partial class XUiC_ProgressWindow : XUiController
{
    public static void Open(LocalPlayerUI _playerUi, string _text, object _unknownAlwaysNull, bool _p4, bool _p5, bool _p6, bool _p7)
    {
        _playerUi.ProgressText = _text;
        _playerUi.entityPlayer.windowManager.ModalWindow = true;
        Debug.Log("PROGRESS open: " + _text);
    }

    public static void SetText(LocalPlayerUI _playerUi, string _text, bool _p3)
    {
        if (_playerUi.ProgressText != _text) Debug.Log("PROGRESS " + _text);
        _playerUi.ProgressText = _text;
    }

    public static void Close(LocalPlayerUI _playerUi)
    {
        _playerUi.ProgressText = null;
        _playerUi.entityPlayer.windowManager.ModalWindow = false;
        Debug.Log("PROGRESS closed");
    }
}

public static partial class XUiUtils
{
    public static string GetBindingXuiMarkupString(InControl.PlayerAction _action) { return "[" + _action.Name + "]"; }
}

public partial class LocalPlayerUI : MonoBehaviour
{
    public EntityPlayerLocal entityPlayer { get; private set; }
    public PlayerActionsLocal playerInput { get { return entityPlayer.playerInput; } }
    public XUi xui;
    public string ProgressText;
    public XUiC_VehicleStorageWindowGroup Storage;
    public XUiC_Radial Radial;

    internal void Setup(EntityPlayerLocal _player)
    {
        entityPlayer = _player;
        xui = new XUi { playerUI = this, PlayerInventory = new XUiM_PlayerInventory(_player.bag) };
    }

    public static LocalPlayerUI GetUIForPrimaryPlayer()
    {
        EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
        return player == null ? null : GetUIForPlayer(player);
    }

    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _player) { return _player.GetComponent<LocalPlayerUI>(); }

    public void OpenVehicleStorage(EntityVehicle _vehicle)
    {
        CloseVehicleStorage();
        Storage = new XUiC_VehicleStorageWindowGroup { xui = xui, CurrentVehicleEntity = _vehicle };
        entityPlayer.windowManager.CursorWindow = true;
        Storage.OnOpen();
    }

    public void CloseVehicleStorage()
    {
        if (Storage == null) return;
        Storage.OnClose();
        Storage = null;
        entityPlayer.windowManager.CursorWindow = false;
    }

    public XUiC_Radial OpenRadial()
    {
        Radial = new XUiC_Radial { xui = xui };
        Radial.SetupMenuData();
        foreach (XUiC_Radial.Entry entry in Radial.Entries) Debug.Log("RADIAL " + entry.CommandIndex + " " + entry.Text);
        return Radial;
    }
}

public partial class GUIWindowManager : MonoBehaviour
{
    public bool ModalWindow, CursorWindow, InputActive;

    public bool IsModalWindowOpen() { return ModalWindow; }
    public bool IsCursorWindowOpen() { return CursorWindow; }
    public bool IsInputActive() { return InputActive; }
}

public partial class PlayerActionsLocal
{
    public InControl.PlayerAction Activate = new InControl.PlayerAction("Activate");
    public InControl.PlayerAction Reload = new InControl.PlayerAction("Reload");
    public InControl.PlayerAction Secondary = new InControl.PlayerAction("Secondary");
    public InControl.PlayerAction Inventory = new InControl.PlayerAction("Inventory");
    public PlayerActionsPermanent PermanentActions = new PlayerActionsPermanent();
}

public partial class PlayerActionsPermanent
{
    public InControl.PlayerAction Activate = new InControl.PlayerAction("PermanentActivate");
    public InControl.PlayerAction Reload = new InControl.PlayerAction("PermanentReload");
}

// The player's interaction with what they look at: each frame, with whether Activate was pressed.
public partial class PlayerMoveController : MonoBehaviour
{
    private void Update()
    {
        EntityPlayerLocal player = GetComponent<EntityPlayerLocal>();
        HandleInteraction(player.playerInput.Activate.WasPressed || player.playerInput.PermanentActions.Activate.WasPressed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleInteraction(bool _activate)
    {
        if (!_activate) return;
        Debug.Log("Player " + GetComponent<EntityPlayerLocal>().entityId + " interacts with what they look at");
    }
}
