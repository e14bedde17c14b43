#!/usr/bin/env python3
"""Writes the official Final Days maps (Content/Maps/*.tmx and Content/Maps/Prefabs/*.tmx).

The maps are plain orthogonal Tiled maps, 32 px tiles, in the form the game's loaders read
(002 MapDetail.FromFile, 003 Prefab.FromFile, TmxHelper):
  * layer 0 "Terrain": terrain tile id + 1 (tileset "terrain", firstgid 1);
  * layer "Upper": upper tile id + 513 (tileset "upper", firstgid 513; left empty here);
  * layer "Special": placeholder gids, the values of MapPlaceholderType (tileset "special", firstgid 257);
  * object group "Objects": tile objects whose gid is a MapObjectType (training dummy, tank trap, burning barrel);
  * object group "Lighting": one rectangle per light, radius (w + h) / 4 tiles, properties Color and Effect;
    the map's backgroundcolor red channel is the ambient light level;
  * object group "Sensors": rectangles (the exits of the Escape stairwells).
Each layout is drawn by code with a fixed seed, so running the script again writes the same bytes. It also writes
Maps/MapSignatures.txt ("<SHA-256> <path relative to Content/Maps>" per map), the list that
FileAuthenticator.LoadSignatures reads when it is embedded in the server assembly, and Maps/special.png, the
picture of the placeholder tileset for editing the maps in Tiled.

Run: python3 make_maps.py
"""
import hashlib
import os
import random
import struct
import zlib
from collections import deque

HERE = os.path.dirname(os.path.abspath(__file__))
MAPS_DIR = os.path.join(HERE, "Maps")
TILE = 32

# Special layer gids: MapPlaceholderType (002 FinalDays.Common/Services/Map/MapPlaceholderType.cs)
PLAYER = 258
ENEMY = 259
CRATE = 260
CLOSED_DOOR = 261
BARREL = 262
OPEN_DOOR = 263
PLAYER_BACKUP = 264
GENERIC = 511
SPECIAL_ENEMY = 512
PLACEHOLDER_NAMES = {
    PLAYER: "Player", ENEMY: "Enemy", CRATE: "Crate", CLOSED_DOOR: "ClosedDoor", BARREL: "Barrel",
    OPEN_DOOR: "OpenDoor", PLAYER_BACKUP: "PlayerBackup", GENERIC: "Generic", SPECIAL_ENEMY: "SpecialEnemy",
}

# Objects group gids: MapObjectType (002 FinalDays.Common/Services/Map/MapObjectType.cs)
TRAINING_DUMMY = 289
TANK_TRAP = 290
BURNING_BARREL = 291
OBJECT_NAMES = {TRAINING_DUMMY: "TrainingDummy", TANK_TRAP: "TankTrap", BURNING_BARREL: "BurningBarrel"}

# Walls: the ids WallJoiner (002 Projects/Common/Services/Map/WallJoiner.cs) picks by neighbours
# (N=1, E=2, S=4, W=8); stone walls are the same + 96. The server joins them again on load.
WALL_JOIN = {6: 64, 12: 65, 2: 66, 10: 67, 8: 68, 0: 69, 14: 70, 11: 71,
             3: 80, 9: 81, 4: 82, 5: 83, 1: 84, 15: 85, 7: 86, 13: 87}
NORMAL_WALL = 1
STONE_WALL = 2

# Floor ids, as the map generator's FloorThemes use them (003 .../Generation/FloorTheme.cs)
GRASS_A, GRASS_B = 5, 6
CONCRETE = 12
METAL = 17
CARPET = 18
RUBBLE = 19
LAB_A, LAB_B = 21, 24
WOOD = 22
ASPHALT_A, ASPHALT_B = 23, 25
TILES = 32
PARK_PATH = 35
METAL_ROOM = 102

WHITE, WARM, COLD, RED, GREEN, AMBER = "#ffffff", "#ffddaa", "#aaccff", "#ff5544", "#66ff66", "#ffaa33"
STATIC, FLICKER, PULSE, PULSE_OFFSET, STROBE, RANDOM_FLICKER = 0, 1, 2, 3, 4, -1

SPAWN_TYPES = (PLAYER, PLAYER_BACKUP, ENEMY, SPECIAL_ENEMY, CRATE, BARREL)


class Layout:
    """A map being drawn: terrain floor ids, walls, placeholders, objects, lights and sensors, in tiles."""

    def __init__(self, name, width, height, floor, seed, ambient="#404040"):
        self.name = name
        self.w = width
        self.h = height
        self.rng = random.Random(seed)
        self.floor = [floor] * (width * height)
        self.wall = [0] * (width * height)
        self.special = {}
        self.objects = []   # (gid, x, y, rotation)
        self.lights = []    # (x, y, radius, colour, effect)
        self.sensors = []   # (name, x, y, w, h), tile units, top-left
        self.properties = []
        self.reserved = set()
        self.ambient = ambient

    # --- drawing -------------------------------------------------------------------------------------------------
    def inside(self, x, y):
        return 0 <= x < self.w and 0 <= y < self.h

    def idx(self, x, y):
        return y * self.w + x

    def fill(self, x0, y0, x1, y1, floor):
        for y in range(y0, y1 + 1):
            for x in range(x0, x1 + 1):
                self.floor[self.idx(x, y)] = floor

    def fill_random(self, x0, y0, x1, y1, floors):
        for y in range(y0, y1 + 1):
            for x in range(x0, x1 + 1):
                self.floor[self.idx(x, y)] = self.rng.choice(floors)

    def set_wall(self, x, y, kind=NORMAL_WALL):
        self.wall[self.idx(x, y)] = kind

    def hwall(self, y, x0, x1, kind=NORMAL_WALL):
        for x in range(x0, x1 + 1):
            self.set_wall(x, y, kind)

    def vwall(self, x, y0, y1, kind=NORMAL_WALL):
        for y in range(y0, y1 + 1):
            self.set_wall(x, y, kind)

    def box(self, x0, y0, x1, y1, kind=NORMAL_WALL, floor=None):
        """Walls round a rectangle (inclusive corners), optionally a floor inside."""
        if floor is not None:
            self.fill(x0 + 1, y0 + 1, x1 - 1, y1 - 1, floor)
        self.hwall(y0, x0, x1, kind)
        self.hwall(y1, x0, x1, kind)
        self.vwall(x0, y0, y1, kind)
        self.vwall(x1, y0, y1, kind)

    def block(self, x0, y0, x1, y1, kind=NORMAL_WALL):
        for y in range(y0, y1 + 1):
            self.hwall(y, x0, x1, kind)

    def gap(self, x, y, horizontal, width=2, door=None):
        """Opens a gap in a wall. horizontal: the wall runs east-west (the gap runs along x).
        A door (CLOSED_DOOR / OPEN_DOOR) needs a gap of 2 with walls at both ends, as MapManager.CreateDoor
        looks for them; its placeholder goes on the first (left / top) tile."""
        tiles = [(x + i, y) if horizontal else (x, y + i) for i in range(width)]
        for tx, ty in tiles:
            self.wall[self.idx(tx, ty)] = 0
            # floor of the gap: that of a neighbour across the wall
            nx, ny = (tx, ty + 1) if horizontal else (tx + 1, ty)
            if self.inside(nx, ny) and not self.wall[self.idx(nx, ny)]:
                self.floor[self.idx(tx, ty)] = self.floor[self.idx(nx, ny)]
            for dy in (-1, 0, 1):
                for dx in (-1, 0, 1):
                    self.reserved.add((tx + dx, ty + dy))
        if door is not None:
            assert width == 2, "a door fills a gap of two tiles"
            self.special[tiles[0]] = door

    # --- contents ------------------------------------------------------------------------------------------------
    def is_open(self, x, y):
        return self.inside(x, y) and not self.wall[self.idx(x, y)]

    def is_clear(self, x, y):
        """A tile whose 3x3 neighbourhood holds no wall: MapPositionFinder tests a 1.3-tile box round a spawn
        position, so a placeholder next to a wall would count as obstructed."""
        if x < 1 or y < 1 or x > self.w - 2 or y > self.h - 2:
            return False
        for dy in (-1, 0, 1):
            for dx in (-1, 0, 1):
                if self.wall[self.idx(x + dx, y + dy)]:
                    return False
        return True

    def is_free(self, x, y):
        if not self.is_clear(x, y) or (x, y) in self.reserved:
            return False
        for (px, py) in self.special:
            if abs(px - x) < 2 and abs(py - y) < 2:
                return False
        for (_, ox, oy, _) in self.objects:
            if abs(ox - x) < 2 and abs(oy - y) < 2:
                return False
        return True

    def put(self, gid, x, y):
        assert self.is_free(x, y), f"{self.name}: {PLACEHOLDER_NAMES[gid]} at ({x},{y}) is not free"
        self.special[(x, y)] = gid

    def scatter(self, gid, x0, y0, x1, y1, count):
        """Puts up to count placeholders on free tiles of a rectangle, at random."""
        spots = [(x, y) for y in range(y0, y1 + 1) for x in range(x0, x1 + 1)]
        self.rng.shuffle(spots)
        placed = 0
        for (x, y) in spots:
            if placed >= count:
                break
            if self.is_free(x, y):
                self.special[(x, y)] = gid
                placed += 1
        return placed

    def grid(self, gid, x0, y0, x1, y1, step=2):
        """Placeholders on every free tile of a lattice (player spawn areas)."""
        for y in range(y0, y1 + 1, step):
            for x in range(x0, x1 + 1, step):
                if self.is_free(x, y):
                    self.special[(x, y)] = gid

    def obj(self, gid, x, y, rotation=0):
        assert self.is_free(x, y), f"{self.name}: {OBJECT_NAMES[gid]} at ({x},{y}) is not free"
        self.objects.append((gid, x, y, rotation))

    def light(self, x, y, radius, colour=WHITE, effect=STATIC):
        self.lights.append((x, y, radius, colour, effect))

    def sensor(self, name, x, y, w, h):
        self.sensors.append((name, x, y, w, h))

    def prop(self, name, value, kind="int"):
        self.properties.append((name, kind, value))

    # --- checks --------------------------------------------------------------------------------------------------
    def count(self, gid):
        return sum(1 for g in self.special.values() if g == gid)

    def validate(self, edge_walls=True, needs_player=True):
        assert self.count(PLAYER) > 0 or not needs_player, f"{self.name}: no player spawn"
        if edge_walls:
            for x in range(self.w):
                assert self.wall[self.idx(x, 0)] and self.wall[self.idx(x, self.h - 1)], f"{self.name}: open edge"
            for y in range(self.h):
                assert self.wall[self.idx(0, y)] and self.wall[self.idx(self.w - 1, y)], f"{self.name}: open edge"
        # every placeholder, object and light on an open tile reachable from the first player spawn
        starts = sorted(p for p, g in self.special.items() if g == PLAYER)
        start = starts[0] if starts else next((x, y) for y in range(self.h) for x in range(self.w) if self.is_open(x, y))
        seen = {start}
        queue = deque([start])
        while queue:
            x, y = queue.popleft()
            for nx, ny in ((x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1)):
                if (nx, ny) not in seen and self.is_open(nx, ny):
                    seen.add((nx, ny))
                    queue.append((nx, ny))
        for (x, y), gid in self.special.items():
            assert (x, y) in seen, f"{self.name}: {PLACEHOLDER_NAMES[gid]} at ({x},{y}) cannot be reached"
            if gid in (CLOSED_DOOR, OPEN_DOOR):
                self.check_door(x, y)
        for (gid, x, y, _) in self.objects:
            assert (x, y) in seen, f"{self.name}: {OBJECT_NAMES[gid]} at ({x},{y}) cannot be reached"
        open_tiles = sum(1 for i in range(self.w * self.h) if not self.wall[i])
        assert len(seen) == open_tiles, f"{self.name}: {open_tiles - len(seen)} open tiles cannot be reached"

    def check_door(self, x, y):
        """The rule of MapManager.TryGetWallPair: door tile and its partner open, walls at both ends."""
        w = lambda a, b: self.inside(a, b) and self.wall[self.idx(a, b)]
        ok = (not w(x, y)) and (
            (not w(x + 1, y) and w(x - 1, y) and w(x + 2, y)) or
            (not w(x, y + 1) and w(x, y - 1) and w(x, y + 2)))
        assert ok, f"{self.name}: door at ({x},{y}) has no wall pair"

    # --- output --------------------------------------------------------------------------------------------------
    def terrain_ids(self):
        ids = []
        for y in range(self.h):
            for x in range(self.w):
                kind = self.wall[self.idx(x, y)]
                if not kind:
                    ids.append(self.floor[self.idx(x, y)])
                    continue
                same = lambda a, b: self.inside(a, b) and self.wall[self.idx(a, b)] == kind
                mask = ((1 if same(x, y - 1) else 0) | (2 if same(x + 1, y) else 0) |
                        (4 if same(x, y + 1) else 0) | (8 if same(x - 1, y) else 0))
                ids.append(WALL_JOIN[mask] + (96 if kind == STONE_WALL else 0))
        return ids

    def write(self, path, tiles_dir, special_png):
        terrain = [i + 1 for i in self.terrain_ids()]
        upper = [0] * (self.w * self.h)
        special = [self.special.get((x, y), 0) for y in range(self.h) for x in range(self.w)]

        out = ['<?xml version="1.0" encoding="UTF-8"?>']
        groups = ["Objects"] * bool(self.objects) + ["Lighting"] * bool(self.lights) + ["Sensors"] * bool(self.sensors)
        next_object = 1 + len(self.objects) + len(self.lights) + len(self.sensors)
        background = f' backgroundcolor="{self.ambient}"' if self.lights else ""
        out.append(f'<map version="1.10" tiledversion="1.10.2" orientation="orthogonal" renderorder="right-down" '
                   f'width="{self.w}" height="{self.h}" tilewidth="{TILE}" tileheight="{TILE}" infinite="0"'
                   f'{background} nextlayerid="{4 + len(groups)}" nextobjectid="{next_object}">')
        if self.properties:
            out.append(' <properties>')
            for name, kind, value in self.properties:
                out.append(f'  <property name="{name}" type="{kind}" value="{value}"/>')
            out.append(' </properties>')
        out.append(f' <tileset firstgid="1" name="terrain" tilewidth="{TILE}" tileheight="{TILE}" tilecount="256" columns="16">')
        out.append(f'  <image source="{tiles_dir}/terrainSheet.png" width="512" height="512"/>')
        out.append(' </tileset>')
        out.append(f' <tileset firstgid="257" name="special" tilewidth="{TILE}" tileheight="{TILE}" tilecount="256" columns="16">')
        out.append(f'  <image source="{special_png}" width="512" height="512"/>')
        for gid, name in sorted({**PLACEHOLDER_NAMES, **OBJECT_NAMES}.items()):
            out.append(f'  <tile id="{gid - 257}" type="{name}"/>')
        out.append(' </tileset>')
        out.append(f' <tileset firstgid="513" name="upper" tilewidth="{TILE}" tileheight="{TILE}" tilecount="256" columns="16">')
        out.append(f'  <image source="{tiles_dir}/upperLayer.png" width="512" height="512"/>')
        out.append(' </tileset>')
        for layer_id, (name, data) in enumerate((("Terrain", terrain), ("Upper", upper), ("Special", special)), 1):
            out.append(f' <layer id="{layer_id}" name="{name}" width="{self.w}" height="{self.h}">')
            out.append('  <data encoding="csv">')
            rows = [",".join(str(v) for v in data[y * self.w:(y + 1) * self.w]) for y in range(self.h)]
            out.append(",\n".join(rows))
            out.append('</data>')
            out.append(' </layer>')

        object_id = 1
        layer_id = 4
        if self.objects:
            out.append(f' <objectgroup id="{layer_id}" name="Objects">')
            layer_id += 1
            for gid, x, y, rotation in self.objects:
                ox, oy = tile_object_origin(x, y, rotation)
                rot = f' rotation="{rotation}"' if rotation else ""
                out.append(f'  <object id="{object_id}" name="{OBJECT_NAMES[gid]}" type="{OBJECT_NAMES[gid]}" gid="{gid}" '
                           f'x="{fmt(ox)}" y="{fmt(oy)}" width="{TILE}" height="{TILE}"{rot}/>')
                object_id += 1
            out.append(' </objectgroup>')
        if self.lights:
            out.append(f' <objectgroup id="{layer_id}" name="Lighting">')
            layer_id += 1
            for x, y, radius, colour, effect in self.lights:
                size = 2 * radius * TILE
                ox = (x + 0.5) * TILE - size / 2
                oy = (y + 0.5) * TILE - size / 2
                out.append(f'  <object id="{object_id}" name="Light" type="Light" x="{fmt(ox)}" y="{fmt(oy)}" '
                           f'width="{fmt(size)}" height="{fmt(size)}">')
                out.append('   <properties>')
                out.append(f'    <property name="Color" value="{colour}"/>')
                out.append(f'    <property name="Effect" type="int" value="{effect}"/>')
                out.append('   </properties>')
                out.append('  </object>')
                object_id += 1
            out.append(' </objectgroup>')
        if self.sensors:
            out.append(f' <objectgroup id="{layer_id}" name="Sensors">')
            for name, x, y, w, h in self.sensors:
                out.append(f'  <object id="{object_id}" name="{name}" type="Sensor" x="{fmt(x * TILE)}" y="{fmt(y * TILE)}" '
                           f'width="{fmt(w * TILE)}" height="{fmt(h * TILE)}"/>')
                object_id += 1
            out.append(' </objectgroup>')
        out.append('</map>')
        with open(path, "w", encoding="utf-8", newline="\n") as f:
            f.write("\n".join(out) + "\n")


def fmt(value):
    return str(int(value)) if float(value).is_integer() else f"{value:.4f}".rstrip("0")


def tile_object_origin(tx, ty, rotation):
    """Tiled's x, y of a 32 px tile object (its bottom-left corner, rotated about it) whose centre is at the
    middle of tile (tx, ty): the inverse of TmxHelper.ConvertMapPositionToSimUnits, which then reads (tx, ty)."""
    import math
    half = TILE / 2
    ox, oy = half, -half
    r = math.radians(rotation)
    rx = ox * math.cos(r) - oy * math.sin(r)
    ry = ox * math.sin(r) + oy * math.cos(r)
    return round((tx + 0.5) * TILE - rx, 4), round((ty + 0.5) * TILE - ry, 4)


# =====================================================================================================================
# Maps
# =====================================================================================================================

def last_stand_properties(m, scaling, health, crates, crate_chance, barrels):
    """The map properties the server reads: LastStandBaseMissionLogic (EnemyScalingLevelModifier, HealthCrates,
    Crates, CratesRandomPercentage, FuelBarrels) and the older WaveMissionLogic (BaseCrates, BaseBarrels).
    GameServer.SpawnBoxes puts every box (health and random) on a Crate placeholder and SpawnBarrels every barrel
    on a Barrel placeholder while free ones are left, so the counts are kept within the map's placeholders."""
    crates = min(crates, m.count(CRATE) - health - 2)
    barrels = min(barrels, m.count(BARREL))
    m.prop("EnemyScalingLevelModifier", scaling)
    m.prop("HealthCrates", health)
    m.prop("Crates", crates)
    m.prop("CratesRandomPercentage", crate_chance, "float")
    m.prop("FuelBarrels", barrels)
    m.prop("BaseCrates", max(crates // 6, 3))
    m.prop("BaseBarrels", barrels)


def training():
    m = Layout("Training", 40, 30, CONCRETE, 1001, ambient="#404040")
    m.box(0, 0, 39, 29)
    # start room (left), shooting range (middle), arena (right)
    m.fill(1, 1, 12, 28, LAB_A)
    m.fill(14, 1, 27, 28, LAB_B)
    m.fill(29, 1, 38, 28, RUBBLE)
    m.vwall(13, 0, 29)
    m.gap(13, 7, False, 2, OPEN_DOOR)
    m.gap(13, 19, False, 3)
    m.vwall(28, 0, 29)
    m.gap(28, 5, False, 2, CLOSED_DOOR)
    m.gap(28, 13, False, 3)
    m.gap(28, 22, False, 2, CLOSED_DOOR)
    # a locker block in the start room
    m.block(3, 13, 8, 14)
    # the range: dummies along the far side, tank traps and burning barrels between
    for y in (4, 8, 12, 16, 20, 24):
        m.obj(TRAINING_DUMMY, 25, y)
    m.obj(TANK_TRAP, 20, 6)
    m.obj(TANK_TRAP, 20, 14, 90)
    m.obj(TANK_TRAP, 20, 22)
    m.obj(BURNING_BARREL, 16, 3)
    m.obj(BURNING_BARREL, 16, 26)
    # spawns
    m.grid(PLAYER, 3, 3, 10, 10)
    m.grid(PLAYER_BACKUP, 3, 18, 10, 26, 4)
    m.scatter(CRATE, 2, 16, 11, 27, 6)
    m.scatter(CRATE, 15, 2, 22, 27, 6)
    m.scatter(BARREL, 30, 2, 37, 27, 4)
    m.grid(ENEMY, 31, 3, 37, 27, 3)
    m.scatter(SPECIAL_ENEMY, 32, 10, 36, 20, 2)
    m.light(6.5, 6.5, 6)
    m.light(6.5, 21, 6, WARM)
    m.light(20, 8, 6)
    m.light(20, 20, 6)
    m.light(33, 8, 5, RED, FLICKER)
    m.light(33, 21, 5, RED, PULSE)
    return m


def compound():
    m = Layout("Compound", 36, 36, PARK_PATH, 1002)
    m.box(0, 0, 35, 35)
    m.fill_random(1, 1, 34, 34, [GRASS_A, GRASS_B])
    m.fill(16, 1, 19, 34, ASPHALT_B)
    m.fill(1, 16, 34, 19, ASPHALT_B)
    # central building, four rooms
    m.box(9, 9, 26, 26, STONE_WALL, CARPET)
    m.vwall(17, 9, 26, STONE_WALL)
    m.hwall(17, 9, 26, STONE_WALL)
    m.fill(10, 10, 16, 16, WOOD)
    m.fill(18, 18, 25, 25, TILES)
    m.gap(13, 9, True, 2, CLOSED_DOOR)      # north door
    m.gap(21, 26, True, 2, OPEN_DOOR)       # south door
    m.gap(9, 12, False, 2, CLOSED_DOOR)     # west door
    m.gap(26, 21, False, 2, CLOSED_DOOR)    # east door
    m.gap(17, 12, False, 2, OPEN_DOOR)      # inner doors
    m.gap(17, 21, False, 2)
    m.gap(12, 17, True, 2)
    m.gap(21, 17, True, 2, OPEN_DOOR)
    # guard huts in two corners
    m.box(2, 2, 6, 6, NORMAL_WALL, CONCRETE)
    m.gap(6, 3, False, 2)
    m.box(29, 29, 33, 33, NORMAL_WALL, CONCRETE)
    m.gap(29, 31, False, 2)
    m.grid(PLAYER, 11, 11, 15, 15)
    m.grid(PLAYER, 19, 19, 24, 24, 3)
    m.scatter(PLAYER_BACKUP, 19, 10, 25, 16, 3)
    m.scatter(CRATE, 10, 10, 25, 25, 10)
    m.scatter(CRATE, 1, 1, 34, 34, 24)
    m.scatter(BARREL, 1, 1, 34, 34, 14)
    for (x0, y0, x1, y1) in ((2, 8, 7, 33), (28, 2, 33, 27), (8, 2, 27, 7), (8, 28, 27, 33)):
        m.scatter(ENEMY, x0, y0, x1, y1, 7)
    m.scatter(SPECIAL_ENEMY, 2, 28, 7, 33, 2)
    m.scatter(SPECIAL_ENEMY, 28, 2, 33, 7, 2)
    for (x, y) in ((13, 13), (21, 13), (13, 21), (21, 21)):
        m.light(x, y, 5, WARM)
    for (x, y) in ((4, 4), (31, 31)):
        m.light(x, y, 3, AMBER, FLICKER)
    for (x, y) in ((4.5, 17.5), (30.5, 17.5), (17.5, 4.5), (17.5, 30.5)):
        m.light(x, y, 6, COLD)
    last_stand_properties(m, 0, 6, 24, 0.75, 8)
    return m


def crossroads():
    m = Layout("Crossroads", 36, 36, ASPHALT_A, 1003)
    m.box(0, 0, 35, 35)
    m.fill(1, 1, 34, 34, LAB_B)              # pavement
    m.fill(15, 1, 20, 34, ASPHALT_B)         # north-south road
    m.fill(1, 15, 34, 20, ASPHALT_B)         # east-west road
    m.fill(17, 1, 18, 34, ASPHALT_A)
    # four corner blocks, each opening on the roads
    blocks = ((2, 2, 12, 12, WOOD), (23, 2, 33, 12, TILES), (2, 23, 12, 33, CARPET), (23, 23, 33, 33, CONCRETE))
    for i, (x0, y0, x1, y1, floor) in enumerate(blocks):
        m.box(x0, y0, x1, y1, STONE_WALL if i % 2 else NORMAL_WALL, floor)
    m.gap(12, 6, False, 2, CLOSED_DOOR)
    m.gap(6, 12, True, 3)
    m.gap(23, 6, False, 2, OPEN_DOOR)
    m.gap(28, 12, True, 2, CLOSED_DOOR)
    m.gap(6, 23, True, 2, OPEN_DOOR)
    m.gap(12, 28, False, 3)
    m.gap(23, 28, False, 2, CLOSED_DOOR)
    m.gap(28, 23, True, 3)
    # a wrecked bus in the middle of the east road
    m.block(26, 17, 31, 18)
    m.grid(PLAYER, 15, 15, 20, 20)
    m.scatter(PLAYER_BACKUP, 3, 3, 11, 11, 3)
    for (x0, y0, x1, y1, _) in blocks:
        m.scatter(CRATE, x0 + 1, y0 + 1, x1 - 1, y1 - 1, 5)
        m.scatter(ENEMY, x0 + 1, y0 + 1, x1 - 1, y1 - 1, 3)
    m.scatter(CRATE, 1, 1, 34, 34, 10)
    m.scatter(BARREL, 1, 1, 34, 34, 12)
    m.scatter(SPECIAL_ENEMY, 15, 1, 20, 5, 2)
    m.scatter(SPECIAL_ENEMY, 15, 30, 20, 34, 2)
    for (x0, y0, x1, y1) in ((15, 1, 20, 6), (15, 29, 20, 34), (1, 15, 6, 20), (29, 15, 34, 20)):
        m.scatter(ENEMY, x0, y0, x1, y1, 4)
    for (x, y) in ((14, 14), (21, 14), (14, 21), (21, 21)):
        m.light(x, y, 6, AMBER)
    for (x0, y0, x1, y1, _) in blocks:
        m.light((x0 + x1) / 2, (y0 + y1) / 2, 5, WARM, RANDOM_FLICKER)
    last_stand_properties(m, 0, 6, 24, 0.75, 8)
    return m


def car_park():
    m = Layout("CarPark", 42, 42, ASPHALT_A, 1004, ambient="#383838")
    m.box(0, 0, 41, 41, STONE_WALL)
    m.fill_random(1, 1, 40, 40, [ASPHALT_A, ASPHALT_A, ASPHALT_B])
    # concrete pillars and parking-bay dividers
    for y in range(6, 37, 6):
        for x in range(6, 37, 6):
            m.set_wall(x, y, STONE_WALL)
    for y in (9, 21, 33):
        for x0 in (3, 15, 27):
            m.hwall(y, x0, x0 + 5)
    # attendant booth and the ramp walls
    m.box(17, 36, 24, 40, STONE_WALL, CONCRETE)
    m.gap(20, 36, True, 2, CLOSED_DOOR)
    m.vwall(3, 13, 18, STONE_WALL)
    m.vwall(38, 23, 28, STONE_WALL)
    m.grid(PLAYER, 16, 15, 25, 19)
    m.scatter(PLAYER_BACKUP, 18, 37, 23, 39, 2)
    m.scatter(CRATE, 1, 1, 40, 40, 34)
    m.scatter(BARREL, 1, 1, 40, 40, 16)
    for (x0, y0, x1, y1) in ((1, 1, 40, 5), (1, 36, 16, 40), (25, 36, 40, 40), (1, 6, 5, 35), (36, 6, 40, 35)):
        m.scatter(ENEMY, x0, y0, x1, y1, 7)
    for (x0, y0, x1, y1) in ((1, 1, 8, 8), (33, 1, 40, 8), (1, 33, 8, 40), (33, 33, 40, 40)):
        m.scatter(SPECIAL_ENEMY, x0, y0, x1, y1, 1)
    for y in (3, 15, 27):
        for x in (9, 21, 33):
            m.light(x, y, 5, COLD, FLICKER if (x + y) % 4 == 0 else STATIC)
    m.light(20.5, 38, 3, WARM)
    last_stand_properties(m, 1, 8, 32, 0.7, 10)
    return m


def hotel_floor():
    m = Layout("HotelFloor", 37, 31, CARPET, 1005, ambient="#303030")
    m.box(0, 0, 36, 30)
    # corridor y 12..18, rooms above and below
    m.hwall(11, 0, 36)
    m.hwall(19, 0, 36)
    rooms = []
    floors = [WOOD, TILES, GRASS_A, WOOD, TILES, CONCRETE]
    for i, x in enumerate(range(0, 36, 6)):
        if x > 0:
            m.vwall(x, 0, 11)
            m.vwall(x, 19, 30)
        if True:
            rooms.append((x + 1, 1, x + 5, 10, floors[i % len(floors)]))
            rooms.append((x + 1, 20, x + 5, 29, floors[(i + 3) % len(floors)]))
    for j, (x0, y0, x1, y1, floor) in enumerate(rooms):
        m.fill(x0, y0, x1, y1, floor)
        door_y = 11 if y0 == 1 else 19
        m.gap(x0 + 1, door_y, True, 2, (CLOSED_DOOR, OPEN_DOOR)[j % 3 == 0])
    # elevator lobby: a wider stretch of the corridor in the middle
    m.fill(1, 12, 35, 18, CARPET)
    m.block(17, 14, 20, 15, STONE_WALL)     # lift shaft
    m.grid(PLAYER, 10, 13, 27, 17, 3)
    m.scatter(PLAYER_BACKUP, 2, 12, 8, 18, 2)
    for (x0, y0, x1, y1, _) in rooms:
        m.scatter(CRATE, x0, y0, x1, y1, 2)
        m.scatter(ENEMY, x0, y0, x1, y1, 1)
    m.scatter(BARREL, 1, 12, 35, 18, 4)
    m.scatter(BARREL, 1, 1, 35, 29, 6)
    m.scatter(SPECIAL_ENEMY, 31, 1, 35, 10, 1)
    m.scatter(SPECIAL_ENEMY, 1, 20, 5, 29, 1)
    m.scatter(ENEMY, 29, 12, 35, 18, 3)
    for x in range(3, 36, 6):
        m.light(x, 15, 4, WARM, FLICKER if x in (9, 27) else STATIC)
    for (x0, y0, x1, y1, _) in rooms[::3]:
        m.light((x0 + x1) / 2, (y0 + y1) / 2, 3, AMBER)
    last_stand_properties(m, 0, 5, 20, 0.8, 6)
    return m


def the_wall():
    m = Layout("TheWall", 38, 34, CONCRETE, 1006)
    m.box(0, 0, 37, 33)
    m.fill_random(1, 1, 36, 15, [ASPHALT_A, ASPHALT_B, RUBBLE])
    # the wall: two tiles thick, three breaches
    m.block(1, 16, 36, 17, STONE_WALL)
    for x in (6, 30):
        for y in (16, 17):
            m.wall[m.idx(x, y)] = 0
            m.wall[m.idx(x + 1, y)] = 0
            m.floor[m.idx(x, y)] = RUBBLE
            m.floor[m.idx(x + 1, y)] = RUBBLE
            for dy in (-1, 0, 1):
                for dx in (-1, 0, 1, 2):
                    m.reserved.add((x + dx, y + dy))
    m.gap(18, 16, True, 2)
    m.gap(18, 17, True, 2, CLOSED_DOOR)
    # the defenders' side: a bunker and sandbag rows
    m.box(14, 25, 23, 32, NORMAL_WALL, METAL)
    m.gap(18, 25, True, 2, OPEN_DOOR)
    for x0 in (3, 26):
        m.hwall(21, x0, x0 + 7)
    # tank traps in front of the wall
    for x in (4, 10, 15, 22, 27, 33):
        m.obj(TANK_TRAP, x, 12 + (x % 3), 45 if x % 2 else 0)
    m.obj(BURNING_BARREL, 11, 19)
    m.obj(BURNING_BARREL, 25, 19)
    m.grid(PLAYER, 15, 27, 22, 31, 2)
    m.grid(PLAYER, 3, 24, 12, 31, 4)
    m.grid(PLAYER, 25, 24, 34, 31, 4)
    m.scatter(PLAYER_BACKUP, 2, 23, 12, 31, 3)
    m.scatter(CRATE, 1, 18, 36, 32, 16)
    m.scatter(CRATE, 1, 1, 36, 15, 8)
    m.scatter(BARREL, 1, 18, 36, 32, 6)
    m.scatter(BARREL, 1, 1, 36, 15, 6)
    m.scatter(ENEMY, 1, 1, 36, 9, 26)
    m.scatter(SPECIAL_ENEMY, 1, 1, 36, 4, 4)
    m.light(18.5, 28.5, 4, WHITE)
    for x in (4, 12, 24, 32):
        m.light(x, 19, 5, AMBER, FLICKER)
    m.light(6.5, 14, 3, RED, PULSE)
    m.light(30.5, 14, 3, RED, PULSE_OFFSET)
    last_stand_properties(m, 1, 6, 22, 0.75, 8)
    return m


def graveyard():
    m = Layout("Graveyard", 48, 48, GRASS_A, 1007, ambient="#282838")
    m.box(0, 0, 47, 47, STONE_WALL)
    m.fill_random(1, 1, 46, 46, [GRASS_A, GRASS_B, GRASS_B])
    m.fill(22, 1, 25, 46, PARK_PATH)
    m.fill(1, 30, 46, 32, PARK_PATH)
    # chapel
    m.box(16, 3, 31, 13, STONE_WALL, TILES)
    m.gap(23, 13, True, 2, CLOSED_DOOR)
    m.gap(16, 7, False, 2, OPEN_DOOR)
    m.block(23, 5, 24, 5, STONE_WALL)       # altar
    # rows of graves, with gaps between them
    for y in range(17, 45, 4):
        if 28 <= y <= 33:
            continue
        for x in range(3, 45, 3):
            if 21 <= x <= 26:
                continue
            if m.rng.random() < 0.8:
                m.set_wall(x, y, STONE_WALL)
    for y in range(3, 14, 4):
        for x in list(range(3, 14, 3)) + list(range(34, 45, 3)):
            if m.rng.random() < 0.8:
                m.set_wall(x, y, STONE_WALL)
    # crypt in the south-east corner
    m.box(36, 37, 45, 45, STONE_WALL, RUBBLE)
    m.gap(36, 40, False, 2, CLOSED_DOOR)
    m.grid(PLAYER, 18, 6, 29, 11, 3)
    m.grid(PLAYER, 18, 15, 29, 15, 3)
    m.scatter(PLAYER_BACKUP, 20, 29, 27, 33, 3)
    m.scatter(CRATE, 17, 4, 30, 12, 4)
    m.scatter(CRATE, 1, 1, 46, 46, 36)
    m.scatter(BARREL, 1, 1, 46, 46, 16)
    m.scatter(ENEMY, 1, 15, 20, 46, 14)
    m.scatter(ENEMY, 27, 15, 46, 36, 12)
    m.scatter(ENEMY, 1, 1, 14, 14, 5)
    m.scatter(ENEMY, 33, 1, 46, 14, 5)
    m.scatter(SPECIAL_ENEMY, 37, 38, 44, 44, 2)
    m.scatter(SPECIAL_ENEMY, 1, 40, 12, 46, 2)
    m.light(20, 8, 5, WARM, RANDOM_FLICKER)
    m.light(27, 8, 5, WARM, RANDOM_FLICKER)
    for (x, y) in ((23.5, 18), (23.5, 26), (23.5, 38), (10, 31), (37, 31)):
        m.light(x, y, 5, COLD)
    m.light(40.5, 41, 4, GREEN, PULSE)
    last_stand_properties(m, 2, 10, 40, 0.7, 12)
    return m


def hospital():
    m = Layout("Hospital", 48, 46, LAB_A, 1008, ambient="#3a3a3a")
    m.box(0, 0, 47, 45)
    # corridors: y 14..16 and 29..31 across, x 21..26 down the middle
    m.hwall(13, 0, 47)
    m.hwall(17, 0, 47)
    m.hwall(28, 0, 47)
    m.hwall(32, 0, 47)
    m.vwall(20, 0, 45)
    m.vwall(27, 0, 45)
    m.fill(1, 14, 46, 16, CONCRETE)
    m.fill(1, 29, 46, 31, CONCRETE)
    m.fill(21, 1, 26, 44, CONCRETE)
    for y in (13, 17, 28, 32):
        m.gap(21, y, True, 6)
    for x in (20, 27):
        m.gap(x, 14, False, 3)
        m.gap(x, 29, False, 3)
    # wards: split the blocks beside the middle corridor in two
    bands = ((1, 12), (18, 27), (33, 44))
    sides = ((1, 19), (28, 46))
    ward = 0
    for (y0, y1) in bands:
        for (x0, x1) in sides:
            mid = (x0 + x1) // 2
            m.vwall(mid, y0 - 1, y1 + 1)
            for (wx0, wx1) in ((x0, mid - 1), (mid + 1, x1)):
                m.fill(wx0, y0, wx1, y1, (LAB_B, TILES, METAL_ROOM)[ward % 3])
                door_y = y1 + 1 if y0 == 1 else y0 - 1
                m.gap(wx0 + 3, door_y, True, 2, (CLOSED_DOOR, OPEN_DOOR)[ward % 2])
                m.scatter(CRATE, wx0, y0, wx1, y1, 3)
                m.scatter(ENEMY, wx0, y0, wx1, y1, 3 if y0 != 18 else 1)
                ward += 1
    # reception at the bottom of the middle corridor
    m.fill(21, 33, 26, 44, TILES)
    m.grid(PLAYER, 22, 19, 25, 27, 2)
    m.scatter(PLAYER_BACKUP, 22, 34, 25, 43, 3)
    m.scatter(BARREL, 1, 14, 46, 16, 5)
    m.scatter(BARREL, 1, 29, 46, 31, 5)
    m.scatter(CRATE, 21, 1, 26, 12, 3)
    m.scatter(ENEMY, 1, 14, 8, 16, 2)
    m.scatter(ENEMY, 39, 29, 46, 31, 2)
    m.scatter(SPECIAL_ENEMY, 1, 1, 9, 12, 1)
    m.scatter(SPECIAL_ENEMY, 38, 33, 46, 44, 1)
    m.scatter(SPECIAL_ENEMY, 38, 1, 46, 12, 1)
    for x in (5, 15, 32, 42):
        m.light(x, 15, 4, COLD, FLICKER if x == 15 else STATIC)
        m.light(x, 30, 4, COLD, STROBE if x == 42 else STATIC)
    for y in (6, 22, 38):
        m.light(23.5, y, 4, WHITE)
    last_stand_properties(m, 2, 10, 36, 0.7, 10)
    return m


def house():
    m = Layout("House", 32, 30, GRASS_A, 1009, ambient="#383838")
    m.box(0, 0, 31, 29)
    m.fill_random(1, 1, 30, 28, [GRASS_A, GRASS_B])
    m.fill(11, 23, 12, 28, PARK_PATH)
    m.box(6, 5, 25, 22, NORMAL_WALL, WOOD)
    m.vwall(15, 5, 22)
    m.hwall(13, 6, 15)
    m.hwall(15, 15, 25)
    m.fill(7, 6, 14, 12, CARPET)            # bedroom
    m.fill(16, 6, 24, 14, TILES)            # kitchen
    m.gap(11, 22, True, 2, CLOSED_DOOR)     # front door
    m.gap(19, 5, True, 2, CLOSED_DOOR)      # back door
    m.gap(6, 16, False, 2, OPEN_DOOR)       # side door
    m.gap(10, 13, True, 2, OPEN_DOOR)
    m.gap(15, 9, False, 2)
    m.gap(15, 18, False, 2, OPEN_DOOR)
    m.gap(20, 15, True, 2)
    # garden shed and fence
    m.box(25, 24, 30, 28, NORMAL_WALL, CONCRETE)
    m.gap(25, 25, False, 2)
    m.hwall(3, 3, 12)
    m.grid(PLAYER, 8, 15, 13, 20, 2)
    m.grid(PLAYER, 17, 17, 23, 20, 3)
    m.scatter(PLAYER_BACKUP, 16, 6, 24, 14, 2)
    m.scatter(CRATE, 7, 6, 24, 21, 6)
    m.scatter(CRATE, 1, 1, 30, 28, 14)
    m.scatter(BARREL, 1, 1, 30, 28, 9)
    for (x0, y0, x1, y1) in ((1, 1, 30, 3), (1, 23, 24, 28), (1, 4, 4, 22), (27, 4, 30, 22)):
        m.scatter(ENEMY, x0, y0, x1, y1, 5)
    m.scatter(SPECIAL_ENEMY, 1, 24, 8, 28, 1)
    m.scatter(SPECIAL_ENEMY, 24, 1, 30, 4, 1)
    m.light(10.5, 9, 4, WARM)
    m.light(20, 10, 4, WHITE)
    m.light(10.5, 18, 4, WARM, RANDOM_FLICKER)
    m.light(20, 19, 4, WARM)
    m.light(11.5, 25, 3, AMBER)
    last_stand_properties(m, 0, 5, 18, 0.8, 6)
    return m


def duplex():
    m = Layout("Duplex", 44, 36, GRASS_A, 1010, ambient="#383838")
    m.box(0, 0, 43, 35)
    m.fill_random(1, 1, 42, 34, [GRASS_A, GRASS_B])
    m.fill(20, 1, 23, 34, PARK_PATH)
    for side, (x0, x1) in enumerate(((3, 19), (24, 40))):
        mirror = side == 1
        m.box(x0, 6, x1, 28, NORMAL_WALL, WOOD if mirror else CARPET)
        inner = x1 - 6 if not mirror else x0 + 6
        m.vwall(inner, 6, 28)
        m.hwall(17, x0, x1)
        big0, big1 = (x0 + 1, inner - 1) if not mirror else (inner + 1, x1 - 1)
        small0, small1 = (inner + 1, x1 - 1) if not mirror else (x0 + 1, inner - 1)
        m.fill(small0, 7, small1, 16, TILES)
        m.fill(small0, 18, small1, 27, CONCRETE)
        m.gap(big0 + 3, 28, True, 2, CLOSED_DOOR)           # front door
        m.gap(big0 + 3, 6, True, 2, OPEN_DOOR)              # back door
        m.gap(big0 + 7, 17, True, 2, OPEN_DOOR)
        m.gap(inner, 10, False, 2)
        m.gap(inner, 22, False, 2, CLOSED_DOOR)
        m.gap(small0 + 1, 17, True, 2)
        door_x = x1 if not mirror else x0
        m.gap(door_x, 12, False, 2)                          # side doors onto the shared path
        m.grid(PLAYER, big0 + 1, 19, big1 - 1, 26, 3)
        m.scatter(PLAYER_BACKUP, big0, 8, big1, 15, 2)
        m.scatter(CRATE, x0 + 1, 7, x1 - 1, 27, 8)
        m.light((big0 + big1) / 2, 11.5, 5, WARM)
        m.light((big0 + big1) / 2, 22.5, 5, WARM, RANDOM_FLICKER if mirror else STATIC)
        m.light((small0 + small1) / 2, 12, 3, WHITE)
        m.light((small0 + small1) / 2, 22.5, 3, WHITE)
    m.scatter(CRATE, 1, 1, 42, 34, 10)
    m.scatter(BARREL, 1, 1, 42, 34, 12)
    for (x0, y0, x1, y1) in ((1, 1, 42, 5), (1, 29, 42, 34), (1, 6, 2, 28), (41, 6, 42, 28), (20, 6, 23, 28)):
        m.scatter(ENEMY, x0, y0, x1, y1, 6)
    m.scatter(SPECIAL_ENEMY, 1, 30, 10, 34, 1)
    m.scatter(SPECIAL_ENEMY, 33, 1, 42, 5, 1)
    m.scatter(SPECIAL_ENEMY, 33, 30, 42, 34, 1)
    m.light(21.5, 3, 4, AMBER)
    m.light(21.5, 32, 4, AMBER)
    last_stand_properties(m, 1, 8, 28, 0.75, 9)
    return m


def mall():
    m = Layout("Mall", 50, 50, METAL_ROOM, 1011, ambient="#3a3a3a")
    m.box(0, 0, 49, 49, STONE_WALL)
    # the shop fronts: a ring wall round the concourse, a band of shops between it and the outer wall
    m.box(9, 9, 40, 40, NORMAL_WALL, CONCRETE)
    for p in (9, 17, 25, 32, 40):
        m.vwall(p, 1, 8)
        m.vwall(p, 41, 48)
        m.hwall(p, 1, 8)
        m.hwall(p, 41, 48)
    spans = ((1, 8), (10, 16), (18, 24), (26, 31), (33, 39), (41, 48))
    shop_floors = (WOOD, TILES, CARPET, LAB_B, METAL)
    shop = 0
    shops = []
    for (a, b) in spans:
        for (c, d) in ((1, 8), (41, 48)):
            shops.append((a, c, b, d))
            if a not in (1, 41):
                shops.append((c, a, d, b))
    for (x0, y0, x1, y1) in shops:
        m.fill(x0, y0, x1, y1, shop_floors[shop % len(shop_floors)])
        shop += 1
    # shop doors onto the concourse; the corner shops open into their neighbours
    for i, (a, b) in enumerate(spans[1:-1]):
        m.gap(a + 2, 9, True, 2, (CLOSED_DOOR, OPEN_DOOR, None, OPEN_DOOR)[i])
        m.gap(a + 2, 40, True, 2, (OPEN_DOOR, None, CLOSED_DOOR, None)[i])
        m.gap(9, a + 2, False, 2, (None, CLOSED_DOOR, OPEN_DOOR, None)[i])
        m.gap(40, a + 2, False, 2, (CLOSED_DOOR, None, OPEN_DOOR, CLOSED_DOOR)[i])
    for (x, y) in ((9, 3), (40, 3), (9, 44), (40, 44)):
        m.gap(x, y, False, 2)
    # fountain and planters in the concourse
    m.block(23, 23, 26, 26, STONE_WALL)
    for (x, y) in ((15, 15), (33, 15), (15, 33), (33, 33)):
        m.block(x, y, x + 1, y + 1, STONE_WALL)
    m.grid(PLAYER, 19, 19, 30, 30, 3)
    m.scatter(PLAYER_BACKUP, 11, 11, 38, 38, 4)
    m.scatter(CRATE, 10, 10, 39, 39, 12)
    for (x0, y0, x1, y1) in shops:
        m.scatter(CRATE, x0, y0, x1, y1, 2)
        m.scatter(ENEMY, x0, y0, x1, y1, 2)
    m.scatter(BARREL, 10, 10, 39, 39, 6)
    m.scatter(BARREL, 1, 1, 48, 48, 10)
    for (x0, y0, x1, y1) in ((1, 1, 8, 8), (41, 1, 48, 8), (1, 41, 8, 48), (41, 41, 48, 48)):
        m.scatter(SPECIAL_ENEMY, x0, y0, x1, y1, 1)
    for (x, y) in ((24.5, 20), (24.5, 29), (20, 24.5), (29, 24.5)):
        m.light(x, y, 5, COLD)
    for (x, y) in ((13, 13), (36, 13), (13, 36), (36, 36)):
        m.light(x, y, 5, WHITE)
    for (a, b) in spans:
        m.light((a + b) / 2, 4.5, 3, WARM, RANDOM_FLICKER)
        m.light((a + b) / 2, 44.5, 3, WARM)
    last_stand_properties(m, 3, 12, 44, 0.7, 14)
    return m


# --- prefabs: width and height 3n + 1 (Prefab ctor), on the generators' 3-tile cell grid ------------------------------

def start_area(name, width, height, seed, floor, variant):
    """Start rooms of the Eradication / Bunker floors: placed in the middle of a generated map in any of the four
    orientations, so they open on all four sides."""
    m = Layout(name, width, height, floor, seed, ambient="#303030")
    m.box(0, 0, width - 1, height - 1)
    cx, cy = (width - 1) // 2, (height - 1) // 2
    m.gap(cx, 0, True, 2)
    m.gap(cx, height - 1, True, 2)
    m.gap(0, cy, False, 2)
    m.gap(width - 1, cy, False, 2)
    if variant == "pillars":
        for (x, y) in ((3, 3), (width - 4, 3), (3, height - 4), (width - 4, height - 4)):
            m.set_wall(x, y, STONE_WALL)
    elif variant == "corners":
        m.hwall(3, 2, 4)
        m.vwall(2, 3, 4)
        m.hwall(height - 4, width - 5, width - 3)
        m.vwall(width - 3, height - 5, height - 4)
    elif variant == "chamber":
        m.box(4, 4, width - 5, height - 5, NORMAL_WALL, METAL)
        m.gap(cx, 4, True, 2, OPEN_DOOR)
        m.gap(cx, height - 5, True, 2, CLOSED_DOOR)
    if variant == "chamber":
        m.grid(PLAYER, 6, 6, width - 7, height - 7, 2)
        m.grid(PLAYER, 2, 2, width - 3, height - 3, 3)
        m.scatter(CRATE, 1, 1, width - 2, height - 2, 4)
    else:
        m.grid(PLAYER, 2, 2, width - 3, height - 3, 3)
        m.scatter(CRATE, 1, 1, width - 2, height - 2, 2)
    m.light(cx + 0.5, cy + 0.5, max(width, height) / 2.5, WHITE)
    return m


def stairwell(name, seed, exit_sensor, colour, effect):
    """The Escape floors' stairwells (10 x 10 tiles, a 3 x 3 cell room): EscapeMapGenerator puts the room's
    junction area below it, so the stairwell opens on its bottom side. An exit carries the sensor that ends the
    stage when a player touches it (EscapeMissionLogic.IsStageComplete)."""
    m = Layout(name, 10, 10, METAL_ROOM, seed, ambient="#303030")
    m.box(0, 0, 9, 9, STONE_WALL)
    m.gap(3, 9, True, 4)
    m.fill(1, 1, 8, 3, METAL)               # the landing and stairs
    m.hwall(4, 1, 2, STONE_WALL)
    m.hwall(4, 7, 8, STONE_WALL)
    if exit_sensor:
        # no player spawns here: a player who respawned on the exit would end the stage
        m.sensor("Exit", 3, 1, 4, 2)
        m.light(4.5, 2, 3, colour, effect)
        m.light(4.5, 6.5, 3, WHITE)
    else:
        m.grid(PLAYER, 2, 2, 7, 7, 2)
        m.light(4.5, 4.5, 5, colour, effect)
    return m


MAPS = [training, compound, crossroads, car_park, hotel_floor, the_wall, graveyard, hospital, house, duplex, mall]
PREFABS = [
    lambda: start_area("start_area", 13, 13, 2001, METAL_ROOM, "plain"),
    lambda: start_area("start_area_1b", 13, 13, 2002, CONCRETE, "pillars"),
    lambda: start_area("start_area_1c", 16, 10, 2003, LAB_A, "plain"),
    lambda: start_area("start_area_1d", 13, 13, 2004, METAL, "corners"),
    lambda: start_area("start_area_1e", 16, 16, 2005, CONCRETE, "chamber"),
    lambda: stairwell("stairwell_start", 3001, False, WHITE, STATIC),
    lambda: stairwell("stairwell_exit", 3002, True, GREEN, PULSE),
    lambda: stairwell("stairwell_exit2", 3003, True, RED, STROBE),
]


# --- the special tileset's picture -------------------------------------------------------------------------------------

SPECIAL_COLOURS = {
    PLAYER: (40, 200, 40), ENEMY: (210, 40, 40), CRATE: (170, 120, 50), CLOSED_DOOR: (90, 90, 200),
    BARREL: (230, 140, 20), OPEN_DOOR: (140, 140, 240), PLAYER_BACKUP: (120, 230, 120), GENERIC: (160, 160, 160),
    SPECIAL_ENEMY: (150, 0, 120), TRAINING_DUMMY: (230, 230, 90), TANK_TRAP: (100, 100, 100),
    BURNING_BARREL: (255, 80, 0),
}


def write_special_png(path):
    size = 512
    rows = []
    for y in range(size):
        row = bytearray([0])
        for x in range(size):
            gid = 257 + (y // TILE) * 16 + x // TILE
            colour = SPECIAL_COLOURS.get(gid)
            edge = x % TILE in (0, TILE - 1) or y % TILE in (0, TILE - 1)
            if colour is None:
                row += bytes((0, 0, 0, 0))
            else:
                row += bytes((0, 0, 0, 255)) if edge else bytes(colour) + b"\xff"
        rows.append(bytes(row))
    raw = b"".join(rows)

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xffffffff)

    png = b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 6, 0, 0, 0))
    png += chunk(b"IDAT", zlib.compress(raw, 9)) + chunk(b"IEND", b"")
    with open(path, "wb") as f:
        f.write(png)


def main():
    os.makedirs(os.path.join(MAPS_DIR, "Prefabs"), exist_ok=True)
    write_special_png(os.path.join(MAPS_DIR, "special.png"))
    written = []
    for make in MAPS:
        m = make()
        m.validate()
        path = os.path.join(MAPS_DIR, m.name + ".tmx")
        m.write(path, "../Tiles", "special.png")
        written.append((m, m.name + ".tmx", path))
    for make in PREFABS:
        m = make()
        m.validate(edge_walls=False, needs_player=not m.sensors)
        path = os.path.join(MAPS_DIR, "Prefabs", m.name + ".tmx")
        m.write(path, "../../Tiles", "../special.png")
        written.append((m, "Prefabs/" + m.name + ".tmx", path))

    with open(os.path.join(MAPS_DIR, "MapSignatures.txt"), "w", encoding="ascii", newline="\n") as f:
        for _, relative, path in written:
            with open(path, "rb") as mf:
                f.write(hashlib.sha256(mf.read()).hexdigest().upper() + " " + relative + "\n")

    for m, relative, _ in written:
        counts = ", ".join(f"{PLACEHOLDER_NAMES[g]}={m.count(g)}" for g in sorted(PLACEHOLDER_NAMES) if m.count(g))
        objects = ", ".join(f"{OBJECT_NAMES[g]}={sum(1 for o in m.objects if o[0] == g)}"
                            for g in sorted(OBJECT_NAMES) if any(o[0] == g for o in m.objects))
        extra = f"; objects: {objects}" if objects else ""
        sensors = f"; sensors={len(m.sensors)}" if m.sensors else ""
        print(f"{relative:32} {m.w}x{m.h}: {counts}{extra}; lights={len(m.lights)}{sensors}")


if __name__ == "__main__":
    main()
