#!/usr/bin/env python3
"""Writes the placeholder art, sounds, songs and text files of Content/ (Python standard library, plus oggenc from
Debian's vorbis-tools for the songs). Run from anywhere: python3 make_content.py [path/to/sprite-names.txt]"""
import math
import os
import shutil
import struct
import subprocess
import sys
import tempfile
import wave
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))
CONTENT = os.path.join(HERE, '..', 'Content')


def out(*parts):
    path = os.path.join(CONTENT, *parts)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    return path


def write_png(path, width, height, pixel):
    """pixel(x, y) -> (r, g, b, a); written as straight (not premultiplied) RGBA."""
    rows = bytearray()
    for y in range(height):
        rows.append(0)
        for x in range(width):
            rows.extend(pixel(x, y))

    def chunk(kind, data):
        body = kind + data
        return struct.pack('>I', len(data)) + body + struct.pack('>I', zlib.crc32(body) & 0xffffffff)

    with open(path, 'wb') as f:
        f.write(b'\x89PNG\r\n\x1a\n')
        f.write(chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 6, 0, 0, 0)))
        f.write(chunk(b'IDAT', zlib.compress(bytes(rows), 9)))
        f.write(chunk(b'IEND', b''))


def flat(color):
    return lambda x, y: color


def disc(size, color, soft=False):
    centre = (size - 1) / 2.0

    def pixel(x, y):
        d = math.hypot(x - centre, y - centre) / (size / 2.0)
        if d > 1:
            return (0, 0, 0, 0)
        alpha = int(color[3] * (1 - d)) if soft else color[3]
        return color[:3] + (alpha,)
    return pixel


def textures():
    w = (255, 255, 255, 255)
    items = {
        ('Textures', 'blank'): (1, 1, flat(w)),
        ('Textures', 'near_death_effect'): (64, 64, lambda x, y: (160, 0, 0, min(255, int(255 * math.hypot(x - 31.5, y - 31.5) / 45)))),
        ('Textures', 'sharpShadow'): (32, 32, disc(32, (0, 0, 0, 160))),
        ('Textures', 'fov_half'): (32, 32, lambda x, y: (255, 255, 255, 255) if x >= 16 else (0, 0, 0, 0)),
        ('Textures', 'fov_quarter'): (32, 32, lambda x, y: (255, 255, 255, 255) if x >= 16 and y >= 16 else (0, 0, 0, 0)),
        ('Textures', 'fog'): (64, 64, lambda x, y: (90, 90, 100, 40 + ((x * 7 + y * 13) % 32))),
        ('Textures', 'noise'): (64, 64, lambda x, y: (128, 128, 128, (x * 31 + y * 17) % 64)),
        ('Textures', 'scanlines'): (4, 4, lambda x, y: (0, 0, 0, 80 if y % 2 else 0)),
        ('Graphics', 'logo-bgnd'): (64, 64, flat((20, 20, 24, 255))),
        ('Graphics', 'plus7logo'): (128, 64, lambda x, y: (200, 40, 40, 255) if 8 <= x < 120 and 8 <= y < 56 else (0, 0, 0, 0)),
        ('Graphics', 'title'): (256, 128, lambda x, y: (200, 30, 30, 255) if 16 <= y < 112 else (0, 0, 0, 0)),
        ('Graphics', 'title_shadow'): (256, 128, lambda x, y: (0, 0, 0, 128) if 16 <= y < 112 else (0, 0, 0, 0)),
        ('Graphics', 'title_with_outline'): (256, 128, lambda x, y: (200, 30, 30, 255) if 18 <= y < 110 else ((0, 0, 0, 255) if 16 <= y < 112 else (0, 0, 0, 0))),
        ('Graphics', 'Discord-Logo'): (32, 32, disc(32, (88, 101, 242, 255))),
        ('Graphics', 'background'): (64, 64, lambda x, y: (30, 32, 30, 255)),
        ('Graphics', 'gradient'): (1, 64, lambda x, y: (0, 0, 0, int(255 * y / 63))),
        ('Graphics', 'menu_mask'): (64, 1, lambda x, y: (255, 255, 255, int(255 * (1 - x / 63)))),
        ('Graphics', 'XboxController'): (128, 64, lambda x, y: (60, 60, 60, 255)),
    }
    for (folder, name), (width, height, pixel) in items.items():
        write_png(out(folder, name + '.png'), width, height, pixel)


# Sprite sheet: a 128x128 image of 32x32 cells, each a simple shape; every sprite maps to one cell.
CELL = 32
CELLS = {
    'pixel': (0, 0), 'disc_dark': (1, 0), 'disc_blue': (2, 0), 'disc_green': (3, 0),
    'box_brown': (0, 1), 'box_grey': (1, 1), 'disc_red': (2, 1), 'disc_orange': (3, 1),
    'ring_white': (0, 2), 'disc_yellow': (1, 2), 'disc_purple': (2, 2), 'bar_white': (3, 2),
}


def sheet_pixel(x, y):
    cx, cy = x // CELL, y // CELL
    lx, ly = x % CELL, y % CELL
    name = next((n for n, c in CELLS.items() if c == (cx, cy)), None)
    colours = {'dark': (0, 0, 0, 140), 'blue': (60, 110, 220, 255), 'green': (80, 160, 60, 255),
               'red': (170, 10, 10, 230), 'orange': (250, 150, 30, 220), 'yellow': (240, 220, 60, 255),
               'purple': (150, 70, 190, 255)}
    d = math.hypot(lx - 15.5, ly - 15.5)
    if name is None:
        return (0, 0, 0, 0)
    if name == 'pixel':
        return (255, 255, 255, 255) if lx < 4 and ly < 4 else (0, 0, 0, 0)
    if name.startswith('disc_'):
        return colours[name[5:]] if d < 14 else (0, 0, 0, 0)
    if name == 'box_brown':
        return (120, 80, 40, 255) if 2 <= lx < 30 and 2 <= ly < 30 else (0, 0, 0, 0)
    if name == 'box_grey':
        return (130, 130, 130, 255) if 2 <= lx < 30 and 2 <= ly < 30 else (0, 0, 0, 0)
    if name == 'ring_white':
        return (255, 255, 255, 255) if 11 < d < 14 else (0, 0, 0, 0)
    if name == 'bar_white':
        return (255, 255, 255, 255) if 12 <= ly < 20 else (0, 0, 0, 0)
    return (0, 0, 0, 0)


def cell_for(name):
    if name == 'Misc/pixelWithBleed':
        return 'pixel', (4, 4)
    if name in ('Misc/shadow', 'Textures/sharpShadow') or name.startswith('Splats/Sound/'):
        return ('disc_dark' if name == 'Misc/shadow' else 'ring_white'), None
    if name.startswith('Misc/playerBar') or name == 'Misc/circular_progress':
        return 'bar_white' if name.startswith('Misc/playerBar') else 'ring_white', None
    if name.startswith('Misc/') or name.startswith('MiniMap/'):
        return 'ring_white', None
    if name.startswith('Player/'):
        return 'disc_blue', None
    if name.startswith('Objects/'):
        if any(k in name for k in ('barrel', 'tanktrap', 'door')):
            return 'box_grey', None
        if any(k in name for k in ('health', 'armour', 'ammo')) or name.split('/')[1] in (
                'rapidfire', 'powershot', 'spreadshot', 'heavyauto', 'highex', 'spreadauto', 'hotshot', 'bomb'):
            return 'disc_yellow', None
        return 'box_brown', None
    if name.startswith('Splats/Blood') or name == 'Splats/bloodsplat':
        return 'disc_red', None
    if name.startswith('Splats/Explosion') or name.startswith('Splats/MuzzleFlare') or name == 'Splats/scorch':
        return 'disc_orange', None
    if name.startswith('Splats/Teleport'):
        return 'disc_purple', None
    if name.startswith('Splats/Debris'):
        return 'box_brown', None
    if name.startswith('Bloat'):
        return 'disc_yellow', None
    if name.startswith('Stalker'):
        return 'disc_purple', None
    return 'disc_green', None


def sprite_sheet(names_file):
    write_png(out('Sprites', 'spritesheet.png'), 4 * CELL, 4 * CELL, sheet_pixel)
    single, layered = [], []
    current = single
    with open(names_file) as f:
        for line in f:
            line = line.strip()
            if line.startswith('# layered'):
                current = layered
            elif line and not line.startswith('#'):
                current.append(line)
    lines = ['# Placeholder sprite sheet: name;rotated;x;y;width;height;sourceWidth;sourceHeight;pivotX;pivotY',
             '# Made by ContentSource/make_content.py; layered sprites are stored as <name>#<layer>.']
    for key in single + [n + '#0' for n in layered]:
        cell, size = cell_for(key.split('#')[0])
        cx, cy = CELLS[cell]
        width, height = size or (CELL, CELL)
        lines.append('%s;0;%d;%d;%d;%d;%d;%d;0.5;0.5' % (key, cx * CELL, cy * CELL, width, height, width, height))
    with open(out('Sprites', 'spritesheet.txt'), 'w', newline='\n') as f:
        f.write('\n'.join(lines) + '\n')


WALL_IDS = {15} | set(range(64, 72)) | set(range(80, 88)) | set(range(160, 168)) | set(range(176, 184))


def tile_sheet(name, upper):
    def pixel(x, y):
        tile = (y // 32) * 16 + x // 32
        lx, ly = x % 32, y % 32
        if upper:
            if tile == 0 or tile == 255:
                return (0, 0, 0, 0)
            return (90, 70, 50, 200) if 4 <= lx < 28 and 4 <= ly < 28 else (0, 0, 0, 0)
        if tile in WALL_IDS or tile in {w + 96 for w in WALL_IDS}:
            return (70, 70, 80, 255) if lx and ly else (40, 40, 48, 255)
        shade = 60 + (tile * 37) % 40
        return (shade, shade + 10, shade - 10, 255) if lx and ly else (shade - 15, shade - 5, shade - 25, 255)
    write_png(out('Tiles', name + '.png'), 512, 512, pixel)


SOUNDS = ('pistol_shot splat zombie_snarl male_pain zombie_idle pistol_reload pistol_reload-2 pistol_reload-3 box_hit '
          'box_smash punch boss_idle boss_snarl teleport gun_cock big_gunshot rip door_interact door_open door_close '
          'metal_hit metal_smash wall_hit explosion armour_pickup health_pickup alarm grenade_launch boom_shot '
          'hot_shot_impact pipe_smash whoosh_to_hit menu_hover menu_select rifle_shot wall_hit_big wall_smash '
          'door_hit_big iron_hit rapid_fire_shot spread_shot hot_shot').split()
MUTANT_SOUNDS = ['%s_%s' % (m, s) for m in ('walker', 'darter', 'stalker', 'bloat')
                 for s in ('idle_1', 'idle_2', 'snarl_1', 'snarl_2', 'boss_idle_1', 'boss_idle_2', 'boss_snarl_1', 'boss_snarl_2')]
SONGS = ['title', 'training', 'Merciless Assault', 'Flesh Waves', 'Bloatonium', 'Heavy Duty', 'Mutant Modus',
         'Putrification', 'Rektifier!', 'Unscathed']


def write_wav(path, seconds=0.05, rate=11025):
    with wave.open(path, 'wb') as w:
        w.setnchannels(1)
        w.setsampwidth(2)
        w.setframerate(rate)
        w.writeframes(b'\x00\x00' * int(seconds * rate))


def sounds():
    for name in SOUNDS:
        write_wav(out('Sounds', name + '.wav'))
    for name in MUTANT_SOUNDS:
        write_wav(out('Sounds', 'Mutants', name + '.wav'))


def songs():
    with tempfile.TemporaryDirectory() as tmp:
        wav = os.path.join(tmp, 'silence.wav')
        write_wav(wav, seconds=1.0, rate=22050)
        for name in SONGS:
            subprocess.check_call(['oggenc', '-Q', '-q', '-1', '--serial', '1', '-o', out('Music', name + '.ogg'), wav])


def fonts():
    # DynamicFont's File.Exists checks; the BMFont and SpriteFont files are made by FontTool and mgcb.
    dejavu = '/usr/share/fonts/truetype/dejavu'
    shutil.copyfile(os.path.join(dejavu, 'DejaVuSerif-Bold.ttf'), out('Fonts', 'Bitter-Bold.ttf'))
    shutil.copyfile(os.path.join(dejavu, 'DejaVuSansMono-Bold.ttf'), out('Fonts', 'SourceSansPro-Semibold.ttf'))


def texts():
    with open(out('credits.txt'), 'w', newline='\n') as f:
        f.write('FINAL DAYS\n\nPlaceholder content\n\nArt, sound and music: placeholders made by ContentSource scripts\n'
                'Fonts: DejaVu fonts (Bitstream Vera licence)\n')
    with open(os.path.join(CONTENT, '..', 'Changelog.txt'), 'w', newline='\n') as f:
        f.write('Final Days changelog\n====================\n\n'
                'Placeholder build\n- Placeholder art, sounds and music.\n- Runs on MonoGame DesktopGL.\n')


if __name__ == '__main__':
    names = sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, 'sprite-names.txt')
    textures()
    sprite_sheet(names)
    tile_sheet('terrainSheet', False)
    tile_sheet('upperLayer', True)
    sounds()
    songs()
    fonts()
    texts()
