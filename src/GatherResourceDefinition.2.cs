/*
 * Immutable description of a gatherable resource: its GatherResourceType, the item name to look
 * for and a display name.
 */
namespace GreydwarfWorkers
{
    public class GatherResourceDefinition
    {
        public GatherResourceType Type { get; }
        public string ItemName { get; }
        public string DisplayName { get; }

        public GatherResourceDefinition(GatherResourceType type, string itemName, string displayName)
        {
            Type = type;
            ItemName = itemName;
            DisplayName = displayName;
        }
    }
}
