using System;
using System.Collections.Generic;
using System.Globalization;
using FinalDays.Common.Models;
using Microsoft.Xna.Framework;
using TiledSharp;

namespace FinalDays.Common.Services.Map
{
    public static class TmxHelper
    {
        public const string UpperLayerId = "Upper";
        public const string SpecialLayerId = "Special";
        public const string LightingLayerId = "Lighting";
        public const string SensorsLayerId = "Sensors";
        public const string ObjectsLayerId = "Objects";

        /// <summary>
        /// Retrieves the tile ID at the given index in a layer.
        /// </summary>
        public static byte GetTileId(TmxLayer layer, int index, int offset)
        {
            if (layer == null)
            {
                return 0;
            }

            int value = layer.Tiles[index].Gid - offset;
            if (value < 0 || value > byte.MaxValue)
            {
                return (byte)0;
            }
            return (byte)value;
        }

        /// <summary>
        /// Creates lights from the map Lighting layer.
        /// </summary>
        public static IEnumerable<LightSource> GetLightsFromTmxMap(TmxMap tmxMap, Random random = null)
        {
            TmxObjectGroup lightingLayer = tmxMap.ObjectGroups[LightingLayerId];

            foreach (TmxObject mapObject in lightingLayer.Objects)
            {
                Color lightColor = GetLightColor(mapObject);
                var lightEffect = GetLightEffect(mapObject);
                Vector2 size = ConvertMapSizeToSimUnits(mapObject, tmxMap);
                yield return new LightSource(ConvertMapPositionToSimUnits(mapObject, tmxMap), (size.X + size.Y) / 4f,
                    lightColor, lightEffect, random);
            }
        }

        /// <summary>
        /// Gets the color of the light specified in the given map object. If none was found, the default color is used.
        /// </summary>
        private static Color GetLightColor(TmxObject mapObject)
        {
            string hexColor;
            if (!mapObject.Properties.TryGetValue("Color", out hexColor))
            {
                return LightSource.DefaultLightColor;
            }
            
            hexColor = hexColor.Trim();
            if (hexColor.StartsWith("#"))
            {
                hexColor = hexColor.Substring(1);
            }
            if (!int.TryParse(hexColor, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hexValue))
            {
                return LightSource.DefaultLightColor;
            }

            if (hexColor.Length == 3)
            {
                return LightSource.CreateLightColor(hexValue >> 8 & 0xf, hexValue >> 4 & 0xf, hexValue & 0xf);
            }
            else
            {
                return new Color(hexValue >> 16 & 0xff, hexValue >> 8 & 0xff, hexValue & 0xff);
            }
        }

        /// <summary>
        /// Gets the effect of the light specified in the given map object. If none was found, the light has a static effect.
        /// </summary>
        private static LightingEffect GetLightEffect(TmxObject mapObject)
        {
            if (!mapObject.Properties.TryGetValue("Effect", out string str))
            {
                return LightingEffect.Static;
            }
            if (!int.TryParse(str, out int effect))
            {
                return LightingEffect.Static;
            }
            if (!Enum.IsDefined(typeof(LightingEffect), effect))
            {
                return LightingEffect.Static;
            }
            
            return (LightingEffect)effect;
        }

        /// <summary>
        /// Converts an object's map position to simulation units, taking its rotation into account.
        /// </summary>
        public static Vector2 ConvertMapPositionToSimUnits(this TmxObject mapObject, TmxMap tmxMap)
        {
            var unitMapOffset = new Vector2((float)(mapObject.Width / 2), (float)(mapObject.Height / 2));
            if (mapObject.ObjectType == TmxObjectType.Tile)
            {
                unitMapOffset.Y = -unitMapOffset.Y;
            }
            double spriteRotation = mapObject.Rotation * (Math.PI / 180);
            float cosRotation = (float)Math.Cos(spriteRotation);
            float sinRotation = (float)Math.Sin(spriteRotation);
            var rotatedMapOffset = new Vector2(unitMapOffset.X * cosRotation - unitMapOffset.Y * sinRotation,
                unitMapOffset.X * sinRotation + unitMapOffset.Y * cosRotation);
            
            return new Vector2((float)(mapObject.X + rotatedMapOffset.X) / (float)tmxMap.TileWidth - 0.5f,
                (float)(mapObject.Y + rotatedMapOffset.Y) / (float)tmxMap.TileHeight - 0.5f);
        }

        /// <summary>
        /// Converts an object's map size to simulation units.
        /// </summary>
        public static Vector2 ConvertMapSizeToSimUnits(this TmxObject mapObject, TmxMap tmxMap)
        {
            return new Vector2((float)mapObject.Width / (float)tmxMap.TileWidth, (float)mapObject.Height / (float)tmxMap.TileHeight);
        }
    }
}
