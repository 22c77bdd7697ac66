// Stand-in for the game: items, item stacks, bags, the player's inventory and localization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Keeps item definitions in a list indexed by type id and in a name map, filled by Register from
/// item XML elements whose property children DynamicProperties reads, with the item's Tags and
/// Stacknumber taken from those properties. ItemValue refers to a definition by its id, and in
/// GetPropertyOverride the properties of its modifications win over the item's own. ItemStack pairs
/// a value with a count and is written and read as the item name and the count, so a name that is
/// not registered reads back as an empty stack. Bag fills existing stacks of the same type before
/// empty slots and removes items from the last slots first. It calls OnChanged when AddItem or
/// DecItem moves items, or when SetSlot is asked to notify, and the player inventory forwards its
/// calls to its backpack bag. Localization reads the key and english columns of a CSV whose quoted
/// fields may hold commas, line breaks and doubled quotes, and gives back the key itself when it
/// finds no text for it.
/// </summary>
public class DynamicProperties
{
    public Dictionary<string, string> Values = new Dictionary<string, string>();

    public string GetString(string _propName)
    {
        string value;
        return _propName != null && Values.TryGetValue(_propName, out value) ? value : string.Empty;
    }

    // Every <property name=".." value=".."/> child of an element.
    public void Load(XElement _element)
    {
        foreach (XElement p in _element.Elements("property"))
        {
            string name = (string)p.Attribute("name");
            if (name != null)
            {
                Values[name] = (string)p.Attribute("value") ?? string.Empty;
            }
        }
    }

    internal int GetInt(string _propName, int _default)
    {
        int value;
        return int.TryParse(GetString(_propName), out value) ? value : _default;
    }
}

public static class TagGroup
{
    public class Global
    {
    }
}

// A set of tag names.
public struct FastTags<TTagGroup>
{
    private HashSet<string> tags;

    public static FastTags<TTagGroup> Parse(string _str)
    {
        FastTags<TTagGroup> result = new FastTags<TTagGroup> { tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
        foreach (string part in (_str ?? string.Empty).Split(','))
        {
            if (part.Trim().Length > 0)
            {
                result.tags.Add(part.Trim());
            }
        }
        return result;
    }

    public bool Test_AnySet(FastTags<TTagGroup> _other)
    {
        return tags != null && _other.tags != null && tags.Overlaps(_other.tags);
    }
}

public class ItemValue
{
    public static ItemValue None = new ItemValue(0);
    public int type;
    // Installed modifications; their item properties override the item's own.
    public ItemValue[] Modifications = new ItemValue[0];

    public ItemValue(int type) { this.type = type; }

    public ItemClass ItemClass { get { return ItemClass.GetForId(type); } }

    public ItemValue Clone()
    {
        ItemValue copy = new ItemValue(type) { Modifications = new ItemValue[Modifications.Length] };
        for (int i = 0; i < Modifications.Length; i++)
        {
            copy.Modifications[i] = Modifications[i] != null ? Modifications[i].Clone() : null;
        }
        return copy;
    }

    public string GetPropertyOverride(string _propertyName, string _originalValue)
    {
        foreach (ItemValue mod in Modifications)
        {
            string value;
            ItemClass modClass = mod != null ? mod.ItemClass : null;
            if (modClass != null && modClass.Properties.Values.TryGetValue(_propertyName, out value))
            {
                return value;
            }
        }
        return _originalValue;
    }

    public override string ToString() { return ItemClass != null ? ItemClass.GetItemName() : "none"; }
}

public class ItemClass
{
    // Index = item type id; id 0 is "no item".
    public static readonly List<ItemClass> list = new List<ItemClass> { null };
    public static readonly Dictionary<string, ItemClass> nameToItem = new Dictionary<string, ItemClass>(StringComparer.Ordinal);
    public int Id;
    public string Name;
    public DynamicProperties Properties = new DynamicProperties();
    public FastTags<TagGroup.Global> ItemTags;
    public int Stacknumber = 64;

    static ItemClass() { Block.RegisterBuiltins(); }

    public static ItemValue GetItem(string _itemName, bool _caseInsensitive)
    {
        ItemClass item = GetItemClass(_itemName, _caseInsensitive);
        return item != null ? new ItemValue(item.Id) : ItemValue.None.Clone();
    }

    public static ItemClass GetItemClass(string _itemName, bool _caseInsensitive = false)
    {
        ItemClass item;
        if (_itemName == null)
        {
            return null;
        }
        if (nameToItem.TryGetValue(_itemName, out item) || !_caseInsensitive)
        {
            return item;
        }
        foreach (KeyValuePair<string, ItemClass> pair in nameToItem)
        {
            if (string.Equals(pair.Key, _itemName, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }
        return null;
    }

    internal static ItemClass GetForId(int _id) { return _id > 0 && _id < list.Count ? list[_id] : null; }

    public string GetItemName() { return Name; }

    public bool HasAnyTags(FastTags<TagGroup.Global> _tags) { return ItemTags.Test_AnySet(_tags); }

    // Adds an item, or replaces the one of that name keeping its id; reads its properties.
    internal static T Register<T>(T _item, string _name) where T : ItemClass
    {
        ItemClass old;
        _item.Name = _name;
        _item.Id = nameToItem.TryGetValue(_name, out old) ? old.Id : list.Count;
        if (old == null)
        {
            list.Add(_item);
        }
        list[_item.Id] = _item;
        nameToItem[_name] = _item;
        _item.ItemTags = FastTags<TagGroup.Global>.Parse(_item.Properties.GetString("Tags"));
        _item.Stacknumber = Math.Max(1, _item.Properties.GetInt("Stacknumber", _item.Stacknumber));
        return _item;
    }

    // <items><item name="x"><property name="Tags" value="a,b"/>...</item></items>
    internal static void LoadXml(XElement itemsRoot)
    {
        foreach (XElement e in itemsRoot.Elements("item"))
        {
            ItemClass item = new ItemClass();
            item.Properties.Load(e);
            Register(item, (string)e.Attribute("name"));
        }
    }
}

// An item that places a block.
public class ItemClassBlock : ItemClass
{
    public string BlockName;

    public ItemClassBlock() { Stacknumber = 1; }

    public Block GetBlock() { return Block.GetBlockByName(BlockName, false); }

    public BlockValue GetBlockValueFromItemValue(ItemValue _itemValue)
    {
        Block block = GetBlock();
        return block != null ? new BlockValue { type = block.blockID } : BlockValue.Air;
    }
}

public class ItemStack
{
    public static ItemStack Empty = new ItemStack(ItemValue.None, 0);
    public ItemValue itemValue;
    public int count;

    public ItemStack(ItemValue _itemValue, int _count)
    {
        itemValue = _itemValue ?? ItemValue.None.Clone();
        count = _count;
    }

    public bool IsEmpty() { return count <= 0 || itemValue == null || itemValue.type == 0; }

    public ItemStack Clone() { return new ItemStack(itemValue != null ? itemValue.Clone() : null, count); }

    internal int StackSize { get { ItemClass c = itemValue != null ? itemValue.ItemClass : null; return c != null ? c.Stacknumber : 1; } }

    // Saved as the item name and count; an empty slot is an empty name.
    internal void Write(BinaryWriter _bw)
    {
        _bw.Write(IsEmpty() ? string.Empty : itemValue.ToString());
        _bw.Write(IsEmpty() ? 0 : count);
    }

    internal static ItemStack Read(BinaryReader _br)
    {
        string name = _br.ReadString();
        int count = _br.ReadInt32();
        ItemValue value = name.Length > 0 ? ItemClass.GetItem(name, false) : ItemValue.None.Clone();
        return value.type == 0 ? Empty.Clone() : new ItemStack(value, count);
    }

    public override string ToString() { return IsEmpty() ? "empty" : count + " " + itemValue; }
}

public class Bag
{
    private ItemStack[] items;
    // Called after every change, for the owner (a vehicle marks its bag modified).
    public Action OnChanged;

    public Bag(int _slots)
    {
        items = new ItemStack[Math.Max(0, _slots)];
        Clear();
    }

    public ItemStack[] GetSlots() { return items; }

    public void Clear()
    {
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = ItemStack.Empty.Clone();
        }
    }

    public void SetSlot(int _idx, ItemStack _stack, bool _notify)
    {
        items[_idx] = _stack ?? ItemStack.Empty.Clone();
        if (_notify)
        {
            Changed();
        }
    }

    private void Changed()
    {
        if (OnChanged != null)
        {
            OnChanged();
        }
    }

    // Stacks what fits onto existing stacks of the same item, then into empty slots; the rest
    // stays in the passed stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemStack _itemStack)
    {
        if (_itemStack == null || _itemStack.IsEmpty())
        {
            return false;
        }
        int before = _itemStack.count;
        bool all = TryStackItem(0, _itemStack).Item2;
        for (int i = 0; i < items.Length && !all; i++)
        {
            if (items[i].IsEmpty())
            {
                int n = Math.Min(_itemStack.count, _itemStack.StackSize);
                items[i] = new ItemStack(_itemStack.itemValue.Clone(), n);
                _itemStack.count -= n;
                all = _itemStack.count <= 0;
            }
        }
        if (_itemStack.count != before)
        {
            Changed();
        }
        return all;
    }

    // Stacks onto existing stacks of the same item from _startIdx on: (any moved, all moved).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public (bool, bool) TryStackItem(int _startIdx, ItemStack _itemStack)
    {
        bool any = false;
        for (int i = Math.Max(0, _startIdx); i < items.Length && _itemStack.count > 0; i++)
        {
            ItemStack slot = items[i];
            int n = Math.Min(_itemStack.count, slot.StackSize - slot.count);
            if (!slot.IsEmpty() && slot.itemValue.type == _itemStack.itemValue.type && n > 0)
            {
                slot.count += n;
                _itemStack.count -= n;
                any = true;
            }
        }
        return (any, _itemStack.count <= 0);
    }

    // Room in the existing stacks of that item for the whole stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanStack(ItemStack _itemStack) { return Room(_itemStack, false) >= _itemStack.count; }

    // Room in existing stacks and empty slots for the whole stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanTakeItem(ItemStack _itemStack) { return Room(_itemStack, true) >= _itemStack.count; }

    private int Room(ItemStack _stack, bool _emptySlots)
    {
        int room = 0;
        foreach (ItemStack slot in items)
        {
            if (slot.IsEmpty())
            {
                room += _emptySlots ? _stack.StackSize : 0;
            }
            else if (slot.itemValue.type == _stack.itemValue.type)
            {
                room += Math.Max(0, slot.StackSize - slot.count);
            }
        }
        return room;
    }

    private static bool Matches(ItemStack _slot, ItemValue _itemValue, bool _ignoreModdedItems)
    {
        return !_slot.IsEmpty() && _itemValue != null && _slot.itemValue.type == _itemValue.type
            && !(_ignoreModdedItems && Array.Exists(_slot.itemValue.Modifications, m => m != null && m.type != 0));
    }

    public int GetItemCount(ItemValue _itemValue, int _seed, int _meta, bool _ignoreModdedItems)
    {
        int count = 0;
        foreach (ItemStack slot in items)
        {
            count += Matches(slot, _itemValue, _ignoreModdedItems) ? slot.count : 0;
        }
        return count;
    }

    // Removes up to _count of the item, last slots first; returns how many went.
    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreModdedItems, object _unknownAlwaysNull)
    {
        int removed = 0;
        for (int i = items.Length - 1; i >= 0 && removed < _count; i--)
        {
            if (Matches(items[i], _itemValue, _ignoreModdedItems))
            {
                int n = Math.Min(_count - removed, items[i].count);
                items[i].count -= n;
                removed += n;
                if (items[i].count <= 0)
                {
                    items[i] = ItemStack.Empty.Clone();
                }
            }
        }
        if (removed > 0)
        {
            Changed();
        }
        return removed;
    }

    internal void Write(BinaryWriter _bw)
    {
        _bw.Write(items.Length);
        foreach (ItemStack slot in items)
        {
            slot.Write(_bw);
        }
    }

    public override string ToString()
    {
        List<string> parts = new List<string>();
        for (int i = 0; i < items.Length; i++)
        {
            if (!items[i].IsEmpty())
            {
                parts.Add(i + ": " + items[i]);
            }
        }
        return parts.Count == 0 ? "(empty)" : string.Join(", ", parts);
    }
}

// The player's inventory: here the backpack bag.
public class XUiM_PlayerInventory
{
    public readonly Bag Backpack;

    public XUiM_PlayerInventory(Bag backpack) { Backpack = backpack; }

    public int GetItemCount(ItemValue _itemValue) { return Backpack.GetItemCount(_itemValue, -1, -1, false); }

    public bool AddItem(ItemStack _itemStack) { return Backpack.AddItem(_itemStack); }

    public void RemoveItems(IList<ItemStack> _itemStacks, int _multiplier, object _unknownAlwaysNull)
    {
        foreach (ItemStack stack in _itemStacks)
        {
            Backpack.DecItem(stack.itemValue, stack.count * _multiplier, false, null);
        }
    }
}

public static class Localization
{
    private static readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);

    public static string Get(string _key, bool _caseInsensitive = false, object _unknownAlwaysNull = null)
    {
        string text;
        if (_key == null)
        {
            return string.Empty;
        }
        if (texts.TryGetValue(_key, out text))
        {
            return text;
        }
        if (_caseInsensitive)
        {
            foreach (KeyValuePair<string, string> pair in texts)
            {
                if (string.Equals(pair.Key, _key, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
        }
        return _key;
    }

    // A CSV file whose header names the columns; the Key and english columns are read.
    internal static void LoadFile(string path)
    {
        List<List<string>> rows = ParseCsv(File.ReadAllText(path));
        if (rows.Count == 0)
        {
            return;
        }
        int key = rows[0].FindIndex(h => h.Trim().Equals("key", StringComparison.OrdinalIgnoreCase));
        int english = rows[0].FindIndex(h => h.Trim().Equals("english", StringComparison.OrdinalIgnoreCase));
        if (key < 0 || english < 0)
        {
            throw new InvalidDataException(path + ": the header names no Key or english column");
        }
        for (int i = 1; i < rows.Count; i++)
        {
            if (rows[i].Count > Math.Max(key, english) && rows[i][key].Length > 0)
            {
                texts[rows[i][key]] = rows[i][english];
            }
        }
    }

    // Fields split by commas; a quoted field may hold commas, line breaks and doubled quotes.
    internal static List<List<string>> ParseCsv(string _text)
    {
        List<List<string>> rows = new List<List<string>>();
        List<string> row = new List<string>();
        StringBuilder field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < _text.Length; i++)
        {
            char c = _text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < _text.Length && _text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    field.Append(c);
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == ',')
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n')
                {
                    i++;
                }
                row.Add(field.ToString());
                field.Clear();
                if (row.Count > 1 || row[0].Length > 0)
                {
                    rows.Add(row);
                }
                row = new List<string>();
            }
            else
            {
                field.Append(c);
            }
        }
        row.Add(field.ToString());
        if (row.Count > 1 || row[0].Length > 0)
        {
            rows.Add(row);
        }
        return rows;
    }
}
