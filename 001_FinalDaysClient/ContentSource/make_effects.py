#!/usr/bin/env python3
"""Writes the six placeholder effects of Content/Effects as XNB files holding MonoGame MGFX (version 10, OpenGL
profile 0, GLSL shaders), the format MonoGame 3.8.3 DesktopGL's EffectReader loads. MonoGame's effect compiler
(mgfxc) needs Wine, so the shaders are written here by hand: simple pass-through shaders that declare every
parameter and technique the game sets. Run: python3 make_effects.py"""
import os
import struct
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))
EFFECTS = os.path.join(HERE, '..', 'Content', 'Effects')

# EffectParameterClass / EffectParameterType / VertexElementUsage values of MonoGame
SCALAR, VECTOR, MATRIX, OBJECT = 0, 1, 2, 3
SINGLE, TEXTURE2D = 3, 7
POSITION, COLOR, TEXCOORD = 0, 1, 2

POS_FIXUP = '''	gl_Position.y = gl_Position.y * posFixup.y;
	gl_Position.xy += posFixup.zw * gl_Position.ww;
	gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
'''

VS_HEADER = '''#ifdef GL_ES
precision highp float;
precision mediump int;
#endif

uniform vec4 posFixup;
'''

PS_HEADER = '''#ifdef GL_ES
precision mediump float;
precision mediump int;
#endif

'''

# Clip-space quad (VertexPositionTexture), no transform.
VS_SCREEN = VS_HEADER + '''attribute vec4 vs_v0;
attribute vec4 vs_v1;
varying vec4 vTexCoord0;

void main()
{
	gl_Position = vs_v0;
	vTexCoord0 = vs_v1;
''' + POS_FIXUP + '}\n'
VS_SCREEN_ATTRIBUTES = [('vs_v0', POSITION, 0), ('vs_v1', TEXCOORD, 0)]

# SpriteBatch vertices (VertexPositionColorTexture) times the WorldViewProj matrix (registers 0-3).
VS_SPRITE = VS_HEADER + '''uniform vec4 vs_uniforms_vec4[4];
attribute vec4 vs_v0;
attribute vec4 vs_v1;
attribute vec4 vs_v2;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;

void main()
{
	gl_Position.x = dot(vs_v0, vs_uniforms_vec4[0]);
	gl_Position.y = dot(vs_v0, vs_uniforms_vec4[1]);
	gl_Position.z = dot(vs_v0, vs_uniforms_vec4[2]);
	gl_Position.w = dot(vs_v0, vs_uniforms_vec4[3]);
	vFrontColor = vs_v1;
	vTexCoord0 = vs_v2;
''' + POS_FIXUP + '}\n'
VS_SPRITE_ATTRIBUTES = [('vs_v0', POSITION, 0), ('vs_v1', COLOR, 0), ('vs_v2', TEXCOORD, 0)]

# Light polygons: position times WorldViewProj; the untransformed position goes on to the pixel shader.
VS_LIGHT = VS_HEADER + '''uniform vec4 vs_uniforms_vec4[4];
attribute vec4 vs_v0;
varying vec4 vTexCoord0;

void main()
{
	gl_Position.x = dot(vs_v0, vs_uniforms_vec4[0]);
	gl_Position.y = dot(vs_v0, vs_uniforms_vec4[1]);
	gl_Position.z = dot(vs_v0, vs_uniforms_vec4[2]);
	gl_Position.w = dot(vs_v0, vs_uniforms_vec4[3]);
	vTexCoord0 = vs_v0;
''' + POS_FIXUP + '}\n'
VS_LIGHT_ATTRIBUTES = [('vs_v0', POSITION, 0)]

PS_TEXTURE = PS_HEADER + '''uniform sampler2D ps_s0;
varying vec4 vTexCoord0;

void main()
{
	gl_FragColor = texture2D(ps_s0, vTexCoord0.xy);
}
'''

# Texture coordinates in texels (the Scale techniques that set them so): register 0 is InvTextureSizePx.
PS_TEXTURE_PX = PS_HEADER + '''uniform vec4 ps_uniforms_vec4[6];
uniform sampler2D ps_s0;
varying vec4 vTexCoord0;

void main()
{
	gl_FragColor = texture2D(ps_s0, vTexCoord0.xy * ps_uniforms_vec4[0].xy);
}
'''

PS_SPRITE = PS_HEADER + '''uniform sampler2D ps_s0;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;

void main()
{
	gl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * vFrontColor;
}
'''

# register 0: lightSource (xy), 1: lightRadiusSquared (x), 2: color (xyz)
PS_LIGHT = PS_HEADER + '''uniform vec4 ps_uniforms_vec4[3];
varying vec4 vTexCoord0;

void main()
{
	vec2 d = vTexCoord0.xy - ps_uniforms_vec4[0].xy;
	float falloff = clamp(1.0 - dot(d, d) / max(ps_uniforms_vec4[1].x, 0.0001), 0.0, 1.0);
	gl_FragColor = vec4(ps_uniforms_vec4[2].xyz * falloff, 1.0);
}
'''

# ps_s0: MaskTexture (slot 0), ps_s1: OverlayTexture (slot 1);
# registers 0: Brightness (x), 1: MaskRectTx, 2: MaskLowerRightTx (xy), 3: OverlayRectTx
PS_FOV = PS_HEADER + '''uniform vec4 ps_uniforms_vec4[4];
uniform sampler2D ps_s0;
uniform sampler2D ps_s1;
varying vec4 vTexCoord0;

void main()
{
	vec2 maskUv = min(ps_uniforms_vec4[1].xy + vTexCoord0.xy * ps_uniforms_vec4[1].zw, ps_uniforms_vec4[2].xy);
	float seen = texture2D(ps_s0, maskUv).r;
	vec4 overlay = texture2D(ps_s1, ps_uniforms_vec4[3].xy + vTexCoord0.xy * ps_uniforms_vec4[3].zw);
	gl_FragColor = overlay * ps_uniforms_vec4[0].x * (1.0 - seen);
}
'''


def param(name, cls, typ, rows, cols):
    return {'name': name, 'class': cls, 'type': typ, 'rows': rows, 'cols': cols}


def texture(name):
    return param(name, OBJECT, TEXTURE2D, 0, 0)


def floats(name, count):
    return param(name, SCALAR if count == 1 else VECTOR, SINGLE, 1, count)


def matrix(name):
    return param(name, MATRIX, SINGLE, 4, 4)


def shader(vertex, code, samplers=(), cbuffers=(), attributes=()):
    """samplers: (name, texture/sampler slot, parameter name); cbuffers: indices into the effect's buffers."""
    return {'vertex': vertex, 'code': code, 'samplers': samplers, 'cbuffers': cbuffers, 'attributes': attributes}


class Writer:
    def __init__(self):
        self.data = bytearray()

    def u8(self, v):
        self.data += struct.pack('<B', v)

    def i16(self, v):
        self.data += struct.pack('<h', v)

    def u16(self, v):
        self.data += struct.pack('<H', v)

    def i32(self, v):
        self.data += struct.pack('<i', v)

    def f32(self, v):
        self.data += struct.pack('<f', v)

    def u7(self, v):
        while v >= 0x80:
            self.u8((v & 0x7f) | 0x80)
            v >>= 7
        self.u8(v)

    def string(self, s):
        b = s.encode('utf-8')
        self.u7(len(b))
        self.data += b


def mgfx(params, cbuffers, shaders, techniques):
    """cbuffers: (name, [(parameter name, register)]); techniques: (name, [(pass name, vs index, ps index)])."""
    index = {p['name']: i for i, p in enumerate(params)}
    w = Writer()
    w.i32(len(cbuffers))
    for name, members in cbuffers:
        w.string(name)
        size = 0
        for pname, register in members:
            p = params[index[pname]]
            size = max(size, register * 16 + (64 if p['class'] == MATRIX else 16))
        w.i16(size)
        w.i32(len(members))
        for pname, register in members:
            w.i32(index[pname])
            w.u16(register * 16)
    w.i32(len(shaders))
    for s in shaders:
        w.u8(1 if s['vertex'] else 0)
        code = s['code'].encode('ascii')
        w.i32(len(code))
        w.data += code
        w.u8(len(s['samplers']))
        for name, slot, pname in s['samplers']:
            w.u8(0)          # SamplerType.Sampler2D
            w.u8(slot)       # texture slot
            w.u8(slot)       # sampler slot
            w.u8(0)          # no sampler state of its own
            w.string(name)
            w.u8(index[pname])
        w.u8(len(s['cbuffers']))
        for c in s['cbuffers']:
            w.u8(c)
        w.u8(len(s['attributes']))
        for name, usage, usage_index in s['attributes']:
            w.string(name)
            w.u8(usage)
            w.u8(usage_index)
            w.i16(0)
    w.i32(len(params))
    for p in params:
        w.u8(p['class'])
        w.u8(p['type'])
        w.string(p['name'])
        w.string('')         # semantic
        w.i32(0)             # annotations
        w.u8(p['rows'])
        w.u8(p['cols'])
        w.i32(0)             # elements
        w.i32(0)             # struct members
        if p['type'] == SINGLE:
            for _ in range(p['rows'] * p['cols']):
                w.f32(0.0)
    w.i32(len(techniques))
    for name, passes in techniques:
        w.string(name)
        w.i32(0)             # annotations
        w.i32(len(passes))
        for pass_name, vs, ps in passes:
            w.string(pass_name)
            w.i32(0)         # annotations
            w.i32(vs)
            w.i32(ps)
            w.u8(0)          # no blend state
            w.u8(0)          # no depth-stencil state
            w.u8(0)          # no rasterizer state
    body = bytes(w.data)
    key = zlib.crc32(body)
    key = key - (1 << 32) if key >= (1 << 31) else key
    header = b'MGFX' + bytes([10, 0]) + struct.pack('<i', key)
    return header + body + b'MGFX'


def xnb(payload):
    w = Writer()
    w.u7(1)                  # one type reader
    w.string('Microsoft.Xna.Framework.Content.EffectReader')
    w.i32(0)
    w.u7(0)                  # no shared resources
    w.u7(1)                  # the object: type reader 1
    w.i32(len(payload))
    body = bytes(w.data) + payload
    header = b'XNBd' + bytes([5, 0]) + struct.pack('<I', 10 + len(body))
    return header + body


def screen_effect(params, ps_members, techniques, ps_code=PS_TEXTURE, samplers=(('ps_s0', 0, 'InputTexture'),),
                  texel_techniques=()):
    """texel_techniques: those whose texture coordinates are in texels (scaled by InvTextureSizePx)."""
    cbuffers = [('ps_uniforms_vec4', ps_members)] if ps_members else []
    shaders = [shader(True, VS_SCREEN, attributes=VS_SCREEN_ATTRIBUTES),
               shader(False, ps_code, samplers=samplers, cbuffers=[0] if ps_members else [])]
    if texel_techniques:
        shaders.append(shader(False, PS_TEXTURE_PX, samplers=samplers, cbuffers=[0]))
    return mgfx(params, cbuffers, shaders, [(t, [('P0', 0, 2 if t in texel_techniques else 1)]) for t in techniques])


def effects():
    scale_params = [texture('InputTexture'), floats('InvTextureSizePx', 2), floats('Scale', 2), floats('DeadZone', 2),
                    floats('TexelOffsets', 4), floats('SampleSize', 2), floats('SampleOffset', 2)]
    scale_members = [(p['name'], i) for i, p in enumerate(scale_params[1:])]
    yield 'Scale', screen_effect(scale_params, scale_members, [
        'NearestNeighbourScale', 'FastBilinearScale', 'Smooth2TapDownscale', 'Smooth3TapDownscale',
        'Smooth4TapDownscale', 'Precise4x4BilinearDownscale', 'Precise6x6BilinearDownscale', 'SharpBilinearUpscale'],
        texel_techniques=['NearestNeighbourScale', 'Precise4x4BilinearDownscale', 'Precise6x6BilinearDownscale',
                          'SharpBilinearUpscale'])

    yield 'Blur', screen_effect([floats('pixelSize', 2), texture('InputTexture')], [('pixelSize', 0)],
                                ['Blur%s%d' % (d, n) for n in (9, 13, 17, 25) for d in ('Horizontally', 'Vertically')])

    # Not set by the code in the repository: a textured pass-through pixel shader for SpriteBatch (whose own
    # vertex shader stays in place).
    yield 'GammaCorrect', mgfx(
        [texture('Texture')], [], [shader(False, PS_SPRITE, samplers=[('ps_s0', 0, 'Texture')])],
        [('GammaCorrect', [('P0', -1, 0)])])

    yield 'GradientMask', mgfx(
        [matrix('WorldViewProj'), floats('CutoffValue', 1), texture('Texture')],
        [('vs_uniforms_vec4', [('WorldViewProj', 0)]), ('ps_uniforms_vec4', [('CutoffValue', 0)])],
        [shader(True, VS_SPRITE, cbuffers=[0], attributes=VS_SPRITE_ATTRIBUTES),
         shader(False, PS_SPRITE, samplers=[('ps_s0', 0, 'Texture')], cbuffers=[1])],
        [('GradientMask', [('P0', 0, 1)])])

    yield 'Light', mgfx(
        [matrix('WorldViewProj'), floats('lightSource', 2), floats('lightRadiusSquared', 1), floats('color', 3)],
        [('vs_uniforms_vec4', [('WorldViewProj', 0)]),
         ('ps_uniforms_vec4', [('lightSource', 0), ('lightRadiusSquared', 1), ('color', 2)])],
        [shader(True, VS_LIGHT, cbuffers=[0], attributes=VS_LIGHT_ATTRIBUTES),
         shader(False, PS_LIGHT, cbuffers=[1])],
        [('Light', [('P0', 0, 1)])])

    fov_params = [texture('MaskTexture'), texture('OverlayTexture'), floats('Brightness', 1), floats('MaskRectTx', 4),
                  floats('MaskLowerRightTx', 2), floats('OverlayRectTx', 4)]
    yield 'FovEffect', screen_effect(
        fov_params, [('Brightness', 0), ('MaskRectTx', 1), ('MaskLowerRightTx', 2), ('OverlayRectTx', 3)],
        ['Fov'], ps_code=PS_FOV, samplers=(('ps_s0', 0, 'MaskTexture'), ('ps_s1', 1, 'OverlayTexture')))


if __name__ == '__main__':
    os.makedirs(EFFECTS, exist_ok=True)
    for name, code in effects():
        with open(os.path.join(EFFECTS, name + '.xnb'), 'wb') as f:
            f.write(xnb(code))
