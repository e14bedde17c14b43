using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Extensions
{
	public static class DotNetExtensions
	{
		public static TimeSpan TruncateMilliseconds(this TimeSpan timeSpan)
		{
			return new TimeSpan(timeSpan.Ticks - timeSpan.Ticks % TimeSpan.TicksPerSecond);
		}

		public static int NextInclusive(this Random random, int min, int max)
		{
			return random.Next(min, max + 1);
		}

		public static bool NextBoolean(this Random random)
		{
			return random.Next(2) == 1;
		}

		public static int NextSign(this Random random)
		{
			return NextBoolean(random) ? -1 : 1;
		}

		public static double NextDouble(this Random random, double maxValue)
		{
			return random.NextDouble() * maxValue;
		}

		public static double NextDouble(this Random random, double minValue, double maxValue)
		{
			return minValue + NextDouble(random, maxValue - minValue);
		}

		public static double NextDoubleInclusive(this Random random)
		{
			return random.Next() / (Int32.MaxValue - 1.0);
		}

		public static double NextDoubleInclusive(this Random random, double maxValue)
		{
			return NextDoubleInclusive(random) * maxValue;
		}

		public static double NextDoubleInclusive(this Random random, double minValue, double maxValue)
		{
			return minValue + NextDoubleInclusive(random, maxValue - minValue);
		}

		public static float NextSingle(this Random random)
		{
			return (float)NextDoubleInclusive(random, 1.0d - 10e-8);
		}

		public static float NextSingle(this Random random, float maxValue)
		{
			return NextSingle(random) * maxValue;
		}

		public static float NextSingle(this Random random, float minValue, float maxValue)
		{
			return minValue + NextSingle(random, maxValue - minValue);
		}

		public static float NextSingleInclusive(this Random random)
		{
			return (float)NextDoubleInclusive(random);
		}

		public static float NextSingleInclusive(this Random random, float maxValue)
		{
			return NextSingleInclusive(random) * maxValue;
		}

		public static float NextSingleInclusive(this Random random, float minValue, float maxValue)
		{
			return minValue + NextSingleInclusive(random, maxValue - minValue);
		}

		public static float NextAngle(this Random random)
		{
			return -NextSingle(random, -3.1415927f, 3.1415927f);
		}

		public static Vector2 NextUnitVector(this Random random)
		{
			return NextVector(random, 1.0f);
		}

		public static Vector2 NextVector(this Random random, float length)
		{
			float x = NextSingleInclusive(random, -1.0f, 1.0f);
			float y = MathF.Sqrt(1.0f - MyMath.Sqr(x)) * NextSign(random);
			return new Vector2(x * length, y * length);
		}

		private static readonly string[] MetricPrefixes = { "", "k", "M", "G" };

		public static string CompactMetricFormat(this float value, string unit = "")
		{
			int scaleIndex = 0;
			while (value >= 999.5f && scaleIndex < MetricPrefixes.Length - 1)
			{
				scaleIndex++;
				value /= 1000.0f;
			}

			string format;
			if (value < 9.995f)
			{
				format = "0.00";
			}
			else if (value < 99.95f)
			{
				format = "0.0";
			}
			else
			{
				format = "0";
			}

			return value.ToString(format) + ' ' + MetricPrefixes[scaleIndex] + unit;
		}

		[ThreadStatic]
		private static List<float> _medianBuffer;

		public static float Median(this IEnumerable<float> source)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			if (_medianBuffer == null)
			{
				_medianBuffer = new List<float>();
			}

			_medianBuffer.RepopulateWith(source);

			if (_medianBuffer.Count == 0)
			{
				throw new InvalidOperationException("Sequence contains no elements");
			}

			_medianBuffer.Sort();

			int middle = _medianBuffer.Count / 2;
			if (_medianBuffer.Count % 2 == 1)
			{
				return _medianBuffer[middle];
			}

			return (_medianBuffer[middle - 1] + _medianBuffer[middle]) / 2.0f;
		}

		public static float MedianAbsoluteDeviation(this IEnumerable<float> source)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			// Need to iterate the list twice, so convert into a list if it isn't one yet.
			var list = source as IList<float> ?? source.ToList();

			float median = list.Median();
			return list.Select(x => Math.Abs(x - median)).Median();
		}

		public static void RepopulateWith<T>(this List<T> destination, IEnumerable<T> source)
		{
			destination.Clear();
			destination.AddFrom(source);
		}

		public static void AddFrom<T>(this List<T> destination, IEnumerable<T> source)
		{
			if (source is ICollection<T> sourceCollection)
			{
				destination.EnsureCapacity(destination.Count + sourceCollection.Count);

				if (source is IList<T> sourceList)
				{
					for (int i = 0; i < sourceList.Count; i++)
					{
						destination.Add(sourceList[i]);
					}

					return;
				}
			}

			foreach (var item in source)
			{
				destination.Add(item);
			}
		}

		public static void EnsureCapacity<T>(this List<T> destination, int requiredSize)
		{
			if (destination.Capacity >= requiredSize)
			{
				return;
			}

			int newSize = destination.Capacity == 0 ? 4 : destination.Capacity * 2;
			if (newSize < requiredSize)
			{
				newSize = requiredSize;
			}

			destination.Capacity = newSize;
		}

		public static void Sort<TSource, TKey>(this List<TSource> source, IEnumerable<TKey> keys)
		{
			var keyArray = keys.ToArray();
			var sourceArray = source.ToArray();
			Array.Sort(keyArray, sourceArray);
			source.RepopulateWith(sourceArray);
		}

		public static bool IsEmpty<T>(this ICollection<T> source)
		{
			return source.Count == 0;
		}

		public static bool IsNotEmpty<T>(this ICollection<T> source)
		{
			return source.Count > 0;
		}

		public static StringBuilder Append(this StringBuilder stringBuilder, string value1, string value2)
		{
			return stringBuilder.Append(value1).Append(value2);
		}

		public static StringBuilder Append(this StringBuilder stringBuilder, string value1, string value2, string value3)
		{
			return stringBuilder.Append(value1).Append(value2).Append(value3);
		}

		public static StringBuilder Append(this StringBuilder stringBuilder, string value1, string value2, string value3, string value4)
		{
			return stringBuilder.Append(value1).Append(value2).Append(value3).Append(value4);
		}

		public static StringBuilder Append(this StringBuilder stringBuilder, string value1, string value2, string value3, string value4, string value5)
		{
			return stringBuilder.Append(value1).Append(value2).Append(value3).Append(value4).Append(value5);
		}

		public static StringBuilder Append(this StringBuilder stringBuilder, string value1, string value2, string value3, string value4, string value5, string value6)
		{
			return stringBuilder.Append(value1).Append(value2).Append(value3).Append(value4).Append(value5).Append(value6);
		}

		public static int LineCount(this StringBuilder stringBuilder)
		{
			if (stringBuilder.Length == 0)
			{
				return 0;
			}

			int lines = 1;
			for (int i = 0; i < stringBuilder.Length; i++)
			{
				if (stringBuilder[i] == '\n')
				{
					lines++;
				}
			}

			return lines;
		}

		public static string Truncate(this string value, int maxLength)
		{
			if (String.IsNullOrEmpty(value) || value.Length <= maxLength)
			{
				return value;
			}

			return value.Substring(0, maxLength);
		}

		public static string TrimAndTruncate(this string value, int maxLength)
		{
			if (String.IsNullOrEmpty(value))
			{
				return value;
			}

			return value.Trim().Truncate(maxLength).TrimEnd();
		}

		public static string Filter(this string value)
		{
			if (String.IsNullOrEmpty(value))
			{
				return value;
			}

			// Out of paranoia, just to be sure
			string normalized = value.Normalize();

			StringBuilder stringBuilder = null;
			for (int i = 0; i < normalized.Length; i++)
			{
				char c = normalized[i];

				if (c >= '\ud800' && c <= '\udfff') // UTF-16 surrogates
				{
					if (stringBuilder == null)
					{
						stringBuilder = new StringBuilder(normalized.Length);
						stringBuilder.Append(normalized.Substring(0, i));
					}

					stringBuilder.Append('\ufffd');

					if (c <= '\udbff' && i < normalized.Length - 1)
					{
						char paired = normalized[i + 1];
						if (paired >= '\udc00' && paired <= '\udfff') // UTF-16 surrogates pair
						{
							i++;
						}
					}
				}
				else
				{
					stringBuilder?.Append(c);
				}
			}

			return stringBuilder?.ToString() ?? normalized;
		}

		public static float Sum(this List<float> source, int startIndex = 0)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			double total = 0.0d;
			for (int i = startIndex; i < source.Count; i++)
			{
				total += source[i];
			}

			return (float)total;
		}

		public static float Average(this List<float> source)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			double total = 0.0d;
			long count = 0;

			foreach (var number in source)
			{
				total += number;
				count++;
			}

			return (float)(total / count);
		}

		public static bool Any<TSource>(this List<TSource> source, Func<TSource, bool> predicate)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			if (predicate == null)
			{
				throw new ArgumentNullException("predicate");
			}

			foreach (var item in source)
			{
				if (predicate(item))
				{
					return true;
				}
			}

			return false;
		}

		public static int RemoveAndAct<T>(this List<T> source, Predicate<T> match, Action<T> preRemovalAction, int limit = 0)
		{
			if (match == null)
			{
				throw new ArgumentNullException("match");
			}

			// Find the first value that should be removed.
			int i = 0;
			while (i < source.Count && !match(source[i]))
			{
				i++;
			}

			// Given that there wasn't any, we can skip everything else.
			if (i >= source.Count)
			{
				return 0;
			}

			preRemovalAction(source[i]);

			// Start overwriting ones that should be removed.
			int j = i + 1;

			bool useLimit = limit > 0;
			while (j < source.Count)
			{
				while (j < source.Count && (!useLimit || j - i < limit) && match(source[j]))
				{
					preRemovalAction(source[j]);
					j++;
				}

				if (j < source.Count)
				{
					// Copy over from j to i
					source[i++] = source[j++];
				}
			}

			int countToRemove = source.Count - i;
			source.RemoveRange(i, countToRemove);

			return countToRemove;
		}

		public static string ToMyFormat(this Version version)
		{
			string result = $"{version.Major}.{version.Minor}.{version.Build}";
			if (version.Revision > 0)
			{
				result += $".{version.Revision}";
			}

			return result;
		}

		public static string ToMyMajorFormat(this Version version)
		{
			string result = $"{version.Major}.{version.Minor}";
			if (version.Build > 0)
			{
				result += $".{version.Build}";
			}

			return result;
		}

		public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnetMask)
		{
			byte[] ipAddressBytes = address.GetAddressBytes();
			byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

			if (ipAddressBytes.Length != subnetMaskBytes.Length)
			{
				throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
			}

			var networkAddressBytes = new byte[ipAddressBytes.Length];
			for (int i = 0; i < networkAddressBytes.Length; i++)
			{
				networkAddressBytes[i] = (byte)(ipAddressBytes[i] & subnetMaskBytes[i]);
			}

			return new IPAddress(networkAddressBytes);
		}

		public static bool IsInSameSubnet(this IPAddress address2, IPAddress address, IPAddress subnetMask)
		{
			var network1 = address.GetNetworkAddress(subnetMask);
			var network2 = address2.GetNetworkAddress(subnetMask);

			return network1.Equals(network2);
		}

		public static string ToInvariantString(this float value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		public static string ToInvariantString(this Vector2 value)
		{
			return "{X:" + value.X.ToInvariantString() + " Y:" + value.Y.ToInvariantString() + '}';
		}

		public static bool IsFinite(this float value)
		{
			return !float.IsNaN(value) && !float.IsInfinity(value);
		}

		public static bool IsFinite(this Vector2 value)
		{
			return value.X.IsFinite() && value.Y.IsFinite();
		}

		public static bool EqualsIgnoreCase(this string source, string value)
		{
			return source.Equals(value, StringComparison.OrdinalIgnoreCase);
		}

		public static bool ContainsIgnoreCase(this string source, string value)
		{
			return source?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public static bool StartsWithIgnoreCase(this string source, string value)
		{
			return source != null && source.StartsWith(value, StringComparison.OrdinalIgnoreCase);
		}

		public static int FindIndex<T>(this List<T> source, Predicate<T> match, int defaultIndex)
		{
			int index = source.FindIndex(match);
			if (index < 0)
			{
				return defaultIndex;
			}

			return index;
		}

		public static void Shuffle<T>(this IList<T> list)
		{
			int n = list.Count;
			while (n > 1)
			{
				n--;
				int k = MyRandom.Instance.Next(n + 1);
				T value = list[k];
				list[k] = list[n];
				list[n] = value;
			}
		}
	}
}
