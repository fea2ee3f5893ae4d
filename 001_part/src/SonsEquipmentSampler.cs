/*
 * Reports the items in the player's right and left hands as a JSON "equipment" object. TryCreate
 * resolves the inventory, item and item-database classes and their getters once. Each Sample call
 * then finds a live inventory, reads each hand's item id and name, and caches the JSON string,
 * which AppendEquipment writes into the caller's builder. Any exception while sampling disables
 * the sampler for the session.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Il2CppInterop.Runtime;
using MelonLoader;
using static SybeTo.Il2CppInvoke;

namespace SybeTo;

/// <summary>
/// Sons-specific equipment identity: samples the game's inventory for the
/// right/left hand items and reports their item ids and names.
/// </summary>
internal sealed partial class SonsEquipmentSampler : IDisposable
{
    /// <summary>
    /// Both branches evaluate to four pointer sizes: 32 bytes on 64-bit and 16 on 32-bit, where
    /// element data begins in the array object.
    /// </summary>
    private static readonly int ArrayDataOffset = IntPtr.Size == 8 ? IntPtr.Size * 4 : IntPtr.Size * 4;
    private static readonly string[] GameAsmNames = { "Sons", "Sons.dll", "Assembly-CSharp", "Assembly-CSharp.dll" };
    private static readonly string[] CoreAsmNames = { "UnityEngine.CoreModule", "UnityEngine", "UnityEngine.CoreModule.dll", "UnityEngine.dll" };

    private readonly MelonLogger.Instance _log;
    private bool _faulted;

    private nint _inventoryClass, _itemInstanceClass, _itemDatabaseClass;
    private nint _mRightHandItem, _mLeftHandItem, _mItemId, _mItemData, _mItemById;
    private nint _inventory; // the live inventory, found each sample
    private struct Slot { public bool HasValue; public string Side; public int Id; public string Name; }
    private string _equipmentJson;

    private SonsEquipmentSampler(MelonLogger.Instance log) => _log = log;

    public static SonsEquipmentSampler TryCreate(MelonLogger.Instance log)
    {
        try
        {
            var s = new SonsEquipmentSampler(log);
            if (!s.Resolve()) return null;
            log?.Msg("[SybeToEquipment] Sons equipment sampler armed");
            return s;
        }
        catch (Exception e)
        {
            log?.Warning("[SybeToEquipment] Sons equipment sampler unavailable: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Each class takes its first hit across the assembly names, independently of the others.
    /// Arming needs only one hand getter; a missing item getter leads to a zero method pointer that
    /// Method and ReadItemName carry through.
    /// </summary>
    private bool Resolve()
    {
        foreach (var asm in GameAsmNames)
        {
            if (_inventoryClass == IntPtr.Zero) _inventoryClass = IL2CPP.GetIl2CppClass(asm, "Sons.Inventory", "PlayerInventory");
            if (_itemInstanceClass == IntPtr.Zero) _itemInstanceClass = IL2CPP.GetIl2CppClass(asm, "Sons.Items.Core", "ItemInstance");
            if (_itemDatabaseClass == IntPtr.Zero) _itemDatabaseClass = IL2CPP.GetIl2CppClass(asm, "Sons.Items.Core", "ItemDatabaseManager");
        }
        _mRightHandItem = Method(_inventoryClass, "get_RightHandItem", 0);
        _mLeftHandItem = Method(_inventoryClass, "get_LeftHandItem", 0);
        _mItemId = Method(_itemInstanceClass, "get_ItemId", 0);
        _mItemData = Method(_itemInstanceClass, "get_Data", 0);
        _mItemById = Method(_itemDatabaseClass, "ItemById", 1);
        return _mRightHandItem != IntPtr.Zero || _mLeftHandItem != IntPtr.Zero;
    }

    /// <summary>Per-frame sample of both hands into the equipment object.</summary>
    public void Sample()
    {
        // The cached JSON is reset before the fault check, so stale hands are never reported after
        // a failure or when no inventory exists.
        _equipmentJson = null;
        if (_faulted) return;
        try
        {
            // Found anew each sample: a scene reload destroys the inventory and makes another.
            var found = FindObjectsOfType(_inventoryClass);
            if (found.Length == 0) return;
            // When several inventories are found, only the first is sampled.
            _inventory = found[0];
            var sb = new StringBuilder("{");
            bool first = true;
            AppendSlot(sb, ref first, ReadSlot("right", _mRightHandItem));
            AppendSlot(sb, ref first, ReadSlot("left", _mLeftHandItem));
            // If both hands are empty, first stays true and the JSON stays null, so
            // AppendEquipment writes nothing.
            if (!first) _equipmentJson = sb.Append('}').ToString();
        }
        catch (Exception e)
        {
            _faulted = true;
            _log?.Warning("[SybeToEquipment] hand item read failed (disabled): " + e.Message);
        }
    }

    /// <summary>
    /// An empty hand returns the default Slot, whose HasValue is false, and AppendSlot skips it.
    /// </summary>
    private Slot ReadSlot(string side, nint handMethod)
    {
        var item = InvokeRef(handMethod, _inventory);
        if (item == IntPtr.Zero) return default;
        int id = InvokeInt(_mItemId, item);
        var data = InvokeRef(_mItemData, item);
        // When the item has no data object, the name is looked up by id through the static
        // ItemById; ids of zero or below are not looked up.
        if (data == IntPtr.Zero && id > 0) data = InvokeIndexed(_mItemById, IntPtr.Zero, id);
        return new Slot { HasValue = true, Side = side, Id = id, Name = ReadItemName(data) };
    }

    /// <summary>
    /// Returns the first zero-argument method found in the order given, or zero if none is found.
    /// </summary>
    private static nint FirstMethod(nint klass, string[] names)
    {
        foreach (var name in names)
        {
            var method = Method(klass, name, 0);
            if (method != IntPtr.Zero) return method;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// The leading comma assumes an already-open JSON object, as with the actions field.
    /// </summary>
    public void AppendEquipment(StringBuilder sb)
    {
        if (_faulted || string.IsNullOrEmpty(_equipmentJson)) return;
        sb.Append(",\"equipment\":").Append(_equipmentJson);
    }

    public void Dispose()
    {
        _inventory = IntPtr.Zero;
        _equipmentJson = null;
    }

    private string ReadItemName(nint data)
    {
        if (data == IntPtr.Zero) return null;
        var klass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(data);
        // The name getters are tried in this order, and the first one the data class defines is
        // used.
        var getName = FirstMethod(klass, new[] { "get_Name", "get__name", "get__editorName" });
        if (getName == IntPtr.Zero) return null;
        return InvokeString(getName, data);
    }

    /// <summary>
    /// A slot with id 5 and name "Axe" is written as "right":{"id":5,"name":"Axe"}. The id is
    /// omitted when it is 0 or less and the name when it is empty, so a slot with neither is
    /// written as an empty object.
    /// </summary>
    private static void AppendSlot(StringBuilder sb, ref bool first, Slot slot)
    {
        if (!slot.HasValue) return;
        if (!first) sb.Append(',');
        first = false;
        sb.Append('"').Append(Esc(slot.Side)).Append("\":{");
        bool hasField = false;
        if (slot.Id > 0)
        {
            sb.Append("\"id\":").Append(slot.Id);
            hasField = true;
        }
        if (!String.IsNullOrEmpty(slot.Name))
        {
            if (hasField) sb.Append(',');
            sb.Append("\"name\":\"").Append(Esc(slot.Name)).Append('"');
        }
        sb.Append('}');
    }

    private static nint Method(nint klass, string name, int argc) =>
        klass == IntPtr.Zero ? IntPtr.Zero : IL2CPP.il2cpp_class_get_method_from_name(klass, name, argc);

    /// <summary>
    /// Uses the first core assembly that exposes Resources.FindObjectsOfTypeAll and reads the
    /// elements directly after the array header.
    /// </summary>
    private static nint[] FindObjectsOfType(nint typeClass)
    {
        foreach (var probeAsm in CoreAsmNames)
        {
            var res = IL2CPP.GetIl2CppClass(probeAsm, "UnityEngine", "Resources");
            if (res == IntPtr.Zero) continue;
            var searchMethod = IL2CPP.il2cpp_class_get_method_from_name(res, "FindObjectsOfTypeAll", 1);
            if (searchMethod == IntPtr.Zero) continue;
            var typeObj = IL2CPP.il2cpp_type_get_object(IL2CPP.il2cpp_class_get_type(typeClass));
            var arrayObj = InvokeOneArg(searchMethod, IntPtr.Zero, typeObj);
            if (arrayObj == IntPtr.Zero) return Array.Empty<nint>();
            var len = IL2CPP.il2cpp_array_length(arrayObj);
            var result = new nint[(int)len];
            for (uint i = 0; i < len; i++)
                result[(int)i] = Marshal.ReadIntPtr(arrayObj, ArrayDataOffset + (int)i * IntPtr.Size);
            return result;
        }
        return Array.Empty<nint>();
    }

    private static string InvokeString(nint method, nint instance)
    {
        var r = InvokeRef(method, instance);
        return r == IntPtr.Zero ? null : IL2CPP.Il2CppStringToManaged(r);
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added in front of quotes are not
    /// doubled.
    /// </summary>
    private static string Esc(string s) =>
        String.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
