// Stand-in for Sons of the Forest's game assembly (Sons): the player inventory and item classes
// that SonsEquipmentSampler resolves, with only the members it calls. The example host fills them.
using UnityEngine;

namespace Sons.Inventory
{
    public sealed class PlayerInventory : Component
    {
        public Sons.Items.Core.ItemInstance RightHandItem { get; set; }
        public Sons.Items.Core.ItemInstance LeftHandItem { get; set; }
    }
}

namespace Sons.Items.Core
{
    public sealed class ItemData : Object
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class ItemInstance
    {
        public ItemInstance(int itemId, ItemData data)
        {
            ItemId = itemId;
            Data = data;
        }

        public int ItemId { get; }
        public ItemData Data { get; }
    }

    public static class ItemDatabaseManager
    {
        // The game's item database: the loaded item definitions.
        public static ItemData ItemById(int itemId)
        {
            foreach (Object data in Resources.FindObjectsOfTypeAll(typeof(ItemData)))
                if (((ItemData)data).Id == itemId) return (ItemData)data;
            return null;
        }
    }
}
