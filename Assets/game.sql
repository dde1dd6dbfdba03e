-- Game content read by src/Data/GameDatabase.cs. The build makes game.db from this file with sqlite3.
-- Item names are the ids the code uses: every BlockType name has a Block or Station row.

CREATE TABLE items (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL UNIQUE,
    type TEXT NOT NULL,
    display_name TEXT,
    icon TEXT,
    max_stack INTEGER,
    place_block_id INTEGER REFERENCES items(id),
    fuel_value REAL,
    light_r INTEGER NOT NULL DEFAULT 0,
    light_g INTEGER NOT NULL DEFAULT 0,
    light_b INTEGER NOT NULL DEFAULT 0,
    light_radius REAL NOT NULL DEFAULT 0,
    light_intensity REAL NOT NULL DEFAULT 0.8
);
CREATE TABLE block_properties (
    item_id INTEGER PRIMARY KEY REFERENCES items(id),
    texture TEXT NOT NULL,
    texture_front TEXT, texture_side TEXT, texture_top TEXT, texture_bottom TEXT,
    texture_left TEXT, texture_right TEXT, texture_back TEXT,
    map_color_r INTEGER NOT NULL, map_color_g INTEGER NOT NULL, map_color_b INTEGER NOT NULL,
    durability REAL NOT NULL,
    is_mineable INTEGER NOT NULL, is_solid INTEGER NOT NULL, is_liquid INTEGER NOT NULL, is_dangerous INTEGER NOT NULL,
    placement_category TEXT,
    regrow_seconds REAL,
    is_player_placeable INTEGER NOT NULL
);
CREATE TABLE tool_properties (item_id INTEGER PRIMARY KEY REFERENCES items(id), hit_damage REAL, attack_damage REAL, swing_cooldown REAL);
CREATE TABLE weapon_properties (item_id INTEGER PRIMARY KEY REFERENCES items(id), hit_damage REAL, attack_damage REAL, swing_cooldown REAL);
CREATE TABLE consumable_properties (item_id INTEGER PRIMARY KEY REFERENCES items(id), food_value REAL);
CREATE TABLE material_groups (id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE, display_name TEXT NOT NULL);
CREATE TABLE material_group_members (
    group_id INTEGER NOT NULL REFERENCES material_groups(id),
    item_id INTEGER NOT NULL REFERENCES items(id),
    sort_order INTEGER NOT NULL
);
CREATE TABLE recipes (
    id INTEGER PRIMARY KEY,
    station_id INTEGER NOT NULL REFERENCES items(id),
    output_item_id INTEGER NOT NULL REFERENCES items(id),
    output_count INTEGER NOT NULL,
    time REAL NOT NULL
);
CREATE TABLE recipe_inputs (
    recipe_id INTEGER NOT NULL REFERENCES recipes(id),
    item_id INTEGER REFERENCES items(id),
    group_id INTEGER REFERENCES material_groups(id),
    count INTEGER NOT NULL
);

-- Blocks and stations: durability is the hit damage a block takes (bare hands hit for 20),
-- regrow_seconds is how long a mined ore or gem takes to come back, fuel_value is seconds of
-- station time. Textures and icons are named after the block (lower-case name + .png).
CREATE TEMP TABLE blocks (name, display_name, fuel, r, g, b, durability, mineable, solid, liquid, dangerous, regrow, placeable);
INSERT INTO blocks VALUES
    ('Air', NULL, NULL, 135, 206, 235, 0, 0, 0, 0, 0, NULL, 0),
    ('Dirt', NULL, NULL, 134, 96, 67, 40, 1, 1, 0, 0, NULL, 1),
    ('Grass', NULL, NULL, 86, 125, 70, 40, 1, 1, 0, 0, NULL, 1),
    ('Sand', NULL, NULL, 237, 201, 175, 30, 1, 1, 0, 0, NULL, 1),
    ('Snow', NULL, NULL, 240, 245, 250, 25, 1, 1, 0, 0, NULL, 1),
    ('Snowpile', 'Snow Pile', NULL, 250, 250, 255, 10, 1, 1, 0, 0, NULL, 1),
    ('Ice', NULL, NULL, 170, 210, 240, 60, 1, 1, 0, 0, NULL, 1),
    ('Water', NULL, NULL, 50, 100, 200, 0, 0, 0, 1, 0, NULL, 0),
    ('Lava', NULL, NULL, 230, 90, 20, 0, 0, 0, 1, 1, NULL, 0),
    ('Magma', NULL, NULL, 150, 50, 30, 300, 1, 1, 0, 1, NULL, 1),
    ('Glass', NULL, NULL, 200, 230, 240, 30, 1, 1, 0, 0, NULL, 1),
    ('Cobblestone', NULL, NULL, 100, 100, 100, 120, 1, 1, 0, 0, NULL, 1),
    ('Basalt', NULL, NULL, 70, 70, 80, 220, 1, 1, 0, 0, NULL, 1),
    ('Granite', NULL, NULL, 140, 130, 120, 180, 1, 1, 0, 0, NULL, 1),
    ('Limestone', NULL, NULL, 200, 200, 190, 120, 1, 1, 0, 0, NULL, 1),
    ('Marble', NULL, NULL, 220, 220, 230, 160, 1, 1, 0, 0, NULL, 1),
    ('Sandstone', NULL, NULL, 210, 190, 140, 100, 1, 1, 0, 0, NULL, 1),
    ('Shale', NULL, NULL, 95, 85, 80, 110, 1, 1, 0, 0, NULL, 1),
    ('Slate', NULL, NULL, 90, 95, 110, 140, 1, 1, 0, 0, NULL, 1),
    ('Travertine', NULL, NULL, 205, 190, 160, 150, 1, 1, 0, 0, NULL, 1),
    ('Tuff', NULL, NULL, 150, 140, 130, 160, 1, 1, 0, 0, NULL, 1),
    ('Crystarate', NULL, NULL, 120, 180, 255, 260, 1, 1, 0, 0, NULL, 1),
    ('CoalOre', 'Coal Ore', NULL, 40, 40, 40, 150, 1, 1, 0, 0, 300, 0),
    ('CopperOre', 'Copper Ore', NULL, 184, 115, 51, 200, 1, 1, 0, 0, 600, 0),
    ('IronOre', 'Iron Ore', NULL, 200, 180, 160, 260, 1, 1, 0, 0, 900, 0),
    ('GoldOre', 'Gold Ore', NULL, 255, 215, 0, 360, 1, 1, 0, 0, 1800, 0),
    ('SilverOre', 'Silver Ore', NULL, 192, 192, 200, 320, 1, 1, 0, 0, 1200, 0),
    ('AluminumOre', 'Aluminum Ore', NULL, 170, 180, 190, 200, 1, 1, 0, 0, 600, 0),
    ('NickelOre', 'Nickel Ore', NULL, 160, 165, 140, 300, 1, 1, 0, 0, 1200, 0),
    ('PlatinumOre', 'Platinum Ore', NULL, 220, 225, 235, 600, 1, 1, 0, 0, 2700, 0),
    ('TitaniumOre', 'Titanium Ore', NULL, 130, 140, 160, 500, 1, 1, 0, 0, 2400, 0),
    ('InferniumOre', 'Infernium Ore', NULL, 255, 70, 20, 1200, 1, 1, 0, 0, 3600, 0),
    ('SparseOilShale', 'Sparse Oil Shale', NULL, 80, 70, 60, 140, 1, 1, 0, 0, 900, 0),
    ('RichOilShale', 'Rich Oil Shale', NULL, 50, 40, 35, 220, 1, 1, 0, 0, 1800, 0),
    ('DenseOilShale', 'Dense Oil Shale', NULL, 65, 55, 45, 180, 1, 1, 0, 0, 1200, 0),
    ('AmethystGem', 'Amethyst', NULL, 153, 102, 204, 300, 1, 1, 0, 0, 1200, 0),
    ('AuroriteGem', 'Aurorite', NULL, 120, 255, 200, 900, 1, 1, 0, 0, 3600, 0),
    ('CitrineGem', 'Citrine', NULL, 228, 208, 10, 300, 1, 1, 0, 0, 1200, 0),
    ('DiamondGem', 'Diamond', NULL, 185, 242, 255, 800, 1, 1, 0, 0, 3600, 0),
    ('EmeraldGem', 'Emerald', NULL, 80, 200, 120, 600, 1, 1, 0, 0, 2400, 0),
    ('GarnetGem', 'Garnet', NULL, 165, 30, 50, 350, 1, 1, 0, 0, 1500, 0),
    ('JadeGem', 'Jade', NULL, 0, 168, 107, 450, 1, 1, 0, 0, 1800, 0),
    ('LapisLazuliGem', 'Lapis Lazuli', NULL, 38, 97, 156, 400, 1, 1, 0, 0, 1800, 0),
    ('OnyxGem', 'Onyx', NULL, 30, 30, 35, 350, 1, 1, 0, 0, 1500, 0),
    ('OpalGem', 'Opal', NULL, 200, 225, 220, 700, 1, 1, 0, 0, 3000, 0),
    ('PeridotGem', 'Peridot', NULL, 170, 200, 60, 400, 1, 1, 0, 0, 1800, 0),
    ('QuartzGem', 'Quartz', NULL, 235, 235, 240, 250, 1, 1, 0, 0, 900, 0),
    ('RoseQuartzGem', 'Rose Quartz', NULL, 240, 180, 190, 250, 1, 1, 0, 0, 900, 0),
    ('RubyGem', 'Ruby', NULL, 224, 17, 95, 650, 1, 1, 0, 0, 2700, 0),
    ('SapphireGem', 'Sapphire', NULL, 15, 82, 186, 650, 1, 1, 0, 0, 2700, 0),
    ('SmokyQuartzGem', 'Smoky Quartz', NULL, 120, 110, 100, 250, 1, 1, 0, 0, 900, 0),
    ('SoulstoneGem', 'Soulstone', NULL, 140, 80, 255, 900, 1, 1, 0, 0, 3600, 0),
    ('SpinelGem', 'Spinel', NULL, 210, 60, 120, 500, 1, 1, 0, 0, 2100, 0),
    ('TopazGem', 'Topaz', NULL, 255, 200, 80, 450, 1, 1, 0, 0, 1800, 0),
    ('TreeTrunk', 'Tree Trunk', NULL, 110, 80, 50, 500, 1, 1, 0, 0, NULL, 0),
    ('TreeLeavesOak', 'Oak Leaves', NULL, 60, 130, 50, 20, 1, 0, 0, 0, NULL, 0),
    ('TreeLeavesToastAutumn', 'Autumn Leaves', NULL, 210, 120, 40, 20, 1, 0, 0, 0, NULL, 0),
    ('WoodOakPlank', 'Oak Planks', NULL, 180, 140, 90, 80, 1, 1, 0, 0, NULL, 1),
    ('OakLog', 'Oak Log', 30, 120, 85, 50, 100, 1, 1, 0, 0, NULL, 1),
    ('AspenLog', 'Aspen Log', 30, 200, 190, 170, 100, 1, 1, 0, 0, NULL, 1),
    ('BirchLog', 'Birch Log', 30, 220, 215, 200, 100, 1, 1, 0, 0, NULL, 1),
    ('CherryLog', 'Cherry Log', 30, 150, 70, 60, 100, 1, 1, 0, 0, NULL, 1),
    ('DeadwoodLog', 'Deadwood Log', 30, 110, 100, 90, 100, 1, 1, 0, 0, NULL, 1),
    ('EbonyLog', 'Ebony Log', 30, 50, 40, 35, 100, 1, 1, 0, 0, NULL, 1),
    ('FrostwoodLog', 'Frostwood Log', 30, 170, 190, 210, 100, 1, 1, 0, 0, NULL, 1),
    ('MahoganyLog', 'Mahogany Log', 30, 120, 50, 35, 100, 1, 1, 0, 0, NULL, 1),
    ('PalmLog', 'Palm Log', 30, 170, 140, 90, 100, 1, 1, 0, 0, NULL, 1),
    ('PineLog', 'Pine Log', 30, 100, 70, 45, 100, 1, 1, 0, 0, NULL, 1),
    ('RedwoodLog', 'Redwood Log', 30, 140, 60, 40, 100, 1, 1, 0, 0, NULL, 1),
    ('SpruceLog', 'Spruce Log', 30, 90, 65, 45, 100, 1, 1, 0, 0, NULL, 1),
    ('WillowLog', 'Willow Log', 30, 130, 120, 80, 100, 1, 1, 0, 0, NULL, 1),
    ('WoodToastAutumnLeaf', 'Autumn Leaf Wood', NULL, 200, 120, 50, 60, 1, 1, 0, 0, NULL, 1),
    ('Chest', NULL, NULL, 150, 110, 60, 100, 1, 1, 0, 0, NULL, 1),
    ('Beacon', NULL, NULL, 230, 220, 140, 300, 1, 1, 0, 0, NULL, 1),
    ('CraftingTable', 'Crafting Table', NULL, 160, 120, 70, 120, 1, 1, 0, 0, NULL, 1),
    ('ToolBench', 'Tool Bench', NULL, 140, 110, 80, 120, 1, 1, 0, 0, NULL, 1),
    ('Forge', NULL, NULL, 90, 80, 80, 200, 1, 1, 0, 0, NULL, 1),
    ('Anvil', NULL, NULL, 70, 70, 75, 300, 1, 1, 0, 0, NULL, 1),
    ('GemCutter', 'Gem Cutter', NULL, 120, 120, 150, 200, 1, 1, 0, 0, NULL, 1),
    ('StoneCutter', 'Stone Cutter', NULL, 130, 130, 130, 200, 1, 1, 0, 0, NULL, 1),
    ('WoodCutter', 'Wood Cutter', NULL, 150, 115, 70, 120, 1, 1, 0, 0, NULL, 1),
    ('ImbuingTable', 'Imbuing Table', NULL, 110, 70, 160, 200, 1, 1, 0, 0, NULL, 1),
    ('OilRefinery', 'Oil Refinery', NULL, 60, 60, 55, 250, 1, 1, 0, 0, NULL, 1),
    ('Stove', NULL, NULL, 80, 75, 70, 200, 1, 1, 0, 0, NULL, 1),
    ('AlchemyTable', 'Alchemy Table', NULL, 100, 140, 110, 150, 1, 1, 0, 0, NULL, 1),
    ('Kiln', NULL, NULL, 170, 90, 60, 200, 1, 1, 0, 0, NULL, 1),
    ('SpawnerFoodAnimals', NULL, NULL, 60, 40, 70, 1000, 0, 1, 0, 0, NULL, 0),
    ('SpawnerBoarMob', NULL, NULL, 60, 40, 70, 1000, 0, 1, 0, 0, NULL, 0),
    ('SpawnerFlyingMob1', NULL, NULL, 60, 40, 70, 1000, 0, 1, 0, 0, NULL, 0),
    ('SpawnerFlyingMob2', NULL, NULL, 60, 40, 70, 1000, 0, 1, 0, 0, NULL, 0),
    ('SpawnerSkeleton1', NULL, NULL, 60, 40, 70, 1000, 0, 1, 0, 0, NULL, 0),
    ('SpawnerSkeleton2', NULL, NULL, 60, 40, 70, 1000, 0, 1, 0, 0, NULL, 0);

INSERT INTO items (name, type, display_name, fuel_value) SELECT name, 'Block', display_name, fuel FROM blocks;
-- Stations (the crafting stations and Chest) open on the Back layer and place themselves.
UPDATE items SET type = 'Station' WHERE name IN ('Chest', 'CraftingTable', 'ToolBench', 'Forge', 'Anvil',
    'GemCutter', 'StoneCutter', 'WoodCutter', 'ImbuingTable', 'OilRefinery', 'Stove', 'AlchemyTable', 'Kiln');
INSERT INTO block_properties (item_id, texture, map_color_r, map_color_g, map_color_b, durability,
    is_mineable, is_solid, is_liquid, is_dangerous, regrow_seconds, is_player_placeable)
SELECT i.id, lower(b.name) || '.png', b.r, b.g, b.b, b.durability, b.mineable, b.solid, b.liquid, b.dangerous, b.regrow, b.placeable
FROM blocks b JOIN items i ON i.name = b.name;

INSERT INTO items (name, type, display_name, max_stack, fuel_value) VALUES
    ('CoalChunk', 'Material', 'Coal Chunk', NULL, 60),
    ('OilShale', 'Material', 'Oil Shale', NULL, 120),
    ('AluminumFragment', 'Material', 'Aluminum Fragment', NULL, NULL),
    ('CopperFragment', 'Material', 'Copper Fragment', NULL, NULL),
    ('IronFragment', 'Material', 'Iron Fragment', NULL, NULL),
    ('NickelFragment', 'Material', 'Nickel Fragment', NULL, NULL),
    ('SilverFragment', 'Material', 'Silver Fragment', NULL, NULL),
    ('GoldFragment', 'Material', 'Gold Fragment', NULL, NULL),
    ('TitaniumFragment', 'Material', 'Titanium Fragment', NULL, NULL),
    ('PlatinumFragment', 'Material', 'Platinum Fragment', NULL, NULL),
    ('InferniumFragment', 'Material', 'Infernium Fragment', NULL, NULL),
    ('RawQuartz', 'Material', 'Raw Quartz', NULL, NULL),
    ('RawRoseQuartz', 'Material', 'Raw Rose Quartz', NULL, NULL),
    ('RawSmokyQuartz', 'Material', 'Raw Smoky Quartz', NULL, NULL),
    ('RawAmethyst', 'Material', 'Raw Amethyst', NULL, NULL),
    ('RawCitrine', 'Material', 'Raw Citrine', NULL, NULL),
    ('RawOnyx', 'Material', 'Raw Onyx', NULL, NULL),
    ('RawGarnet', 'Material', 'Raw Garnet', NULL, NULL),
    ('RawTopaz', 'Material', 'Raw Topaz', NULL, NULL),
    ('RawLapisLazuli', 'Material', 'Raw Lapis Lazuli', NULL, NULL),
    ('RawPeridot', 'Material', 'Raw Peridot', NULL, NULL),
    ('RawJade', 'Material', 'Raw Jade', NULL, NULL),
    ('RawSpinel', 'Material', 'Raw Spinel', NULL, NULL),
    ('RawEmerald', 'Material', 'Raw Emerald', NULL, NULL),
    ('RawSapphire', 'Material', 'Raw Sapphire', NULL, NULL),
    ('RawRuby', 'Material', 'Raw Ruby', NULL, NULL),
    ('RawDiamond', 'Material', 'Raw Diamond', NULL, NULL),
    ('RawOpal', 'Material', 'Raw Opal', NULL, NULL),
    ('RawAurorite', 'Material', 'Raw Aurorite', NULL, NULL),
    ('RawSoulstone', 'Material', 'Raw Soulstone', NULL, NULL),
    ('Coin', 'Material', NULL, NULL, NULL),
    ('Backpack', 'Backpack', NULL, 1, NULL),
    ('RawMeat', 'Consumable', 'Raw Meat', NULL, NULL),
    ('CookedMeat', 'Consumable', 'Cooked Meat', NULL, NULL),
    ('Eggs', 'Consumable', NULL, NULL, NULL),
    ('Milk', 'Consumable', NULL, NULL, NULL),
    ('Fish', 'Consumable', NULL, NULL, NULL),
    ('Bones', 'Material', NULL, NULL, NULL),
    ('Hide', 'Material', NULL, NULL, NULL),
    ('Feathers', 'Material', NULL, NULL, NULL),
    ('Tusks', 'Material', NULL, NULL, NULL),
    ('Wool', 'Material', NULL, NULL, NULL),
    ('Antlers', 'Material', NULL, NULL, NULL),
    ('LuckyRabbitsFoot', 'Material', 'Lucky Rabbit''s Foot', NULL, NULL),
    ('Scales', 'Material', NULL, NULL, NULL),
    ('Claws', 'Material', NULL, NULL, NULL),
    ('Ladder', 'Material', NULL, NULL, NULL),
    ('WoodPickaxe', 'Tool', 'Wood Pickaxe', 1, NULL),
    ('InferniumPickaxe', 'Tool', 'Infernium Pickaxe', 1, NULL);

-- Lanterns hang on walls and light their surroundings; each gem lantern is named "Lantern" + gem.
INSERT INTO items (name, type, display_name, light_r, light_g, light_b, light_radius, light_intensity) VALUES
    ('Lantern', 'Material', NULL, 255, 140, 40, 8, 0.8),
    ('LanternAmethyst', 'Material', 'Amethyst Lantern', 153, 102, 204, 10, 0.9),
    ('LanternCitrine', 'Material', 'Citrine Lantern', 228, 208, 10, 10, 0.9),
    ('LanternGarnet', 'Material', 'Garnet Lantern', 200, 40, 60, 10, 0.9),
    ('LanternTopaz', 'Material', 'Topaz Lantern', 255, 200, 80, 10, 0.9),
    ('LanternLapisLazuli', 'Material', 'Lapis Lazuli Lantern', 38, 97, 156, 10, 0.9),
    ('LanternJade', 'Material', 'Jade Lantern', 0, 168, 107, 10, 0.9),
    ('LanternEmerald', 'Material', 'Emerald Lantern', 80, 200, 120, 11, 1.0),
    ('LanternSapphire', 'Material', 'Sapphire Lantern', 15, 82, 186, 11, 1.0),
    ('LanternRuby', 'Material', 'Ruby Lantern', 224, 17, 95, 11, 1.0),
    ('LanternDiamond', 'Material', 'Diamond Lantern', 185, 242, 255, 12, 1.0),
    ('LanternOpal', 'Material', 'Opal Lantern', 200, 225, 220, 12, 1.0),
    ('LanternAurorite', 'Material', 'Aurorite Lantern', 120, 255, 200, 13, 1.1),
    ('LanternSoulstone', 'Material', 'Soulstone Lantern', 140, 80, 255, 13, 1.1);

INSERT INTO tool_properties SELECT i.id, v.column2, v.column3, v.column4
FROM (VALUES ('WoodPickaxe', 30, 24, 0.4), ('InferniumPickaxe', 200, 160, 0.25)) v JOIN items i ON i.name = v.column1;

INSERT INTO consumable_properties SELECT i.id, v.column2
FROM (VALUES ('RawMeat', 10), ('CookedMeat', 30), ('Eggs', 8), ('Milk', 12), ('Fish', 12)) v JOIN items i ON i.name = v.column1;

-- Logs in the order the inventory's crafting table build uses them up.
INSERT INTO material_groups VALUES (1, 'Logs', 'Any Log');
INSERT INTO material_group_members SELECT 1, i.id, v.column2
FROM (VALUES ('PalmLog', 1), ('DeadwoodLog', 2), ('BirchLog', 3), ('AspenLog', 4), ('CherryLog', 5),
    ('OakLog', 6), ('WillowLog', 7), ('PineLog', 8), ('SpruceLog', 9), ('FrostwoodLog', 10),
    ('MahoganyLog', 11), ('EbonyLog', 12), ('RedwoodLog', 13)) v JOIN items i ON i.name = v.column1;

-- Recipes: (id, station, output, count, seconds). Every station but the Crafting Table burns
-- one fuel unit per second of recipe time, charged when the recipe is queued.
INSERT INTO recipes SELECT v.column1, s.id, o.id, v.column4, v.column5
FROM (VALUES
    (1, 'CraftingTable', 'ToolBench', 1, 5),
    (2, 'CraftingTable', 'Chest', 1, 5),
    (3, 'CraftingTable', 'WoodCutter', 1, 5),
    (4, 'CraftingTable', 'Forge', 1, 8),
    (5, 'CraftingTable', 'Kiln', 1, 8),
    (6, 'CraftingTable', 'StoneCutter', 1, 8),
    (7, 'CraftingTable', 'Stove', 1, 8),
    (8, 'CraftingTable', 'Anvil', 1, 10),
    (9, 'CraftingTable', 'GemCutter', 1, 10),
    (10, 'CraftingTable', 'OilRefinery', 1, 10),
    (11, 'CraftingTable', 'AlchemyTable', 1, 10),
    (12, 'CraftingTable', 'ImbuingTable', 1, 12),
    (13, 'ToolBench', 'WoodPickaxe', 1, 10),
    (14, 'Forge', 'Glass', 2, 10),
    (15, 'Anvil', 'InferniumPickaxe', 1, 60),
    (16, 'GemCutter', 'LanternRuby', 1, 20),
    (17, 'StoneCutter', 'Beacon', 1, 30),
    (18, 'WoodCutter', 'Ladder', 4, 5),
    (19, 'ImbuingTable', 'LanternSoulstone', 1, 40),
    (20, 'OilRefinery', 'Lantern', 2, 20),
    (21, 'Stove', 'CookedMeat', 1, 10),
    (22, 'AlchemyTable', 'GoldFragment', 1, 30),
    (23, 'Kiln', 'CoalChunk', 2, 20)
) v JOIN items s ON s.name = v.column2 JOIN items o ON o.name = v.column3;

-- Inputs: (recipe, item, material group, count); exactly one of item and group is given.
INSERT INTO recipe_inputs SELECT v.column1, i.id, g.id, v.column4
FROM (VALUES
    (1, NULL, 'Logs', 10), (2, NULL, 'Logs', 8), (3, NULL, 'Logs', 12),
    (4, 'Cobblestone', NULL, 20),
    (5, 'Cobblestone', NULL, 15), (5, 'Sand', NULL, 10),
    (6, 'Cobblestone', NULL, 10), (6, 'IronFragment', NULL, 2),
    (7, 'Cobblestone', NULL, 10), (7, 'IronFragment', NULL, 3),
    (8, 'IronFragment', NULL, 10),
    (9, 'IronFragment', NULL, 4), (9, 'RawQuartz', NULL, 2),
    (10, 'IronFragment', NULL, 8), (10, 'OilShale', NULL, 4),
    (11, NULL, 'Logs', 6), (11, 'RawAmethyst', NULL, 2),
    (12, 'Marble', NULL, 10), (12, 'RawSoulstone', NULL, 1),
    (13, NULL, 'Logs', 5),
    (14, 'Sand', NULL, 4),
    (15, 'InferniumFragment', NULL, 10), (15, 'WoodPickaxe', NULL, 1),
    (16, 'Lantern', NULL, 1), (16, 'RawRuby', NULL, 1),
    (17, 'Marble', NULL, 10), (17, 'RawQuartz', NULL, 2),
    (18, NULL, 'Logs', 2),
    (19, 'Lantern', NULL, 1), (19, 'RawSoulstone', NULL, 1),
    (20, 'OilShale', NULL, 2), (20, 'IronFragment', NULL, 1),
    (21, 'RawMeat', NULL, 1),
    (22, 'CopperFragment', NULL, 4),
    (23, NULL, 'Logs', 3)
) v LEFT JOIN items i ON i.name = v.column2 LEFT JOIN material_groups g ON g.name = v.column3;
