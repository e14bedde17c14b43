using System;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Extensions
{
	public static class EnumExtensions
	{
		public static T[] GetValues<T>()
		{
			return (T[])Enum.GetValues(typeof(T));
		}

		public static T SelectNext<T>(T value)
		{
			return SelectRelative(value, 1);
		}

		public static T SelectRelative<T>(T value, int offset)
		{
			T[] values = GetValues<T>();

			int index = Array.IndexOf(values, value);
			index += offset;
			if (index < 0)
			{
				index = values.Length - 1;
			}
			if (index >= values.Length)
			{
				index = 0;
			}

			return values[index];
		}

		public static bool IsDefined<T>(this T value)
		{
			return Enum.IsDefined(typeof(T), value);
		}

		public static bool FastHasFlag(this PlayerInputs value, PlayerInputs flag)
		{
			return (value & flag) == flag;
		}

		public static PlayerInputs WithoutMovements(this PlayerInputs value)
		{
			return value & ~PlayerInputs.AnyMove;
		}
	}
}
