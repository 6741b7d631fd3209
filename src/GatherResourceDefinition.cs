/*
 * Holds an immutable pairing of a gather resource type with an item name and a display name, each
 * set once through the constructor.
 */
using System;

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
