/*
 * Bundles a named save's world, inventory and player position with optional manager objects; any
 * manager left out of the constructor stays null.
 */
namespace Buildaria.Core;

using Buildaria.Items;
using Buildaria.World;
using Microsoft.Xna.Framework;

public record GameSaveData(
    string Name,
    GameWorld World, Inventory Inventory, Vector2 PlayerPosition,
    ChestManager ChestManager = null,
    StationQueueManager StationQueueManager = null,
    OreRegrowthManager OreRegrowthManager = null,
    TreeManager TreeManager = null,
    TreeRegrowthManager TreeRegrowthManager = null,
    BeaconManager BeaconManager = null);
