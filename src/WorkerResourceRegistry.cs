/*
 * Enumerations of the resource kinds and world object kinds that workers deal with.
 */
namespace GreydwarfWorkers
{
    public enum GatherResourceType { Wood, Stone, Coal, FineWood, CoreWood, YggdrasilWood, Ashwood, Timberwood, Copper, Tin, Bronze, Iron, Silver, BlackMetal, Flametal, Bloodgold }
    public enum WorkerWorldObjectType { Container, Smelter, Fireplace, WearNTear }
}
