using System;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Helpers
{
    /// <summary>
    /// Maths helpers shared by the client and the server.
    /// Game angles: 0 points up the screen (-Y, the way a body's local -Y axis faces at rotation 0) and grow
    /// clockwise on screen, so that AngleToVector(Body.Rotation) is the way a body faces.
    /// Atan2 and FastSinCosVector use the plain mathematical convention instead (0 = +X).
    /// </summary>
    public static class MyMath
    {
        private const int SineTableSize = 4096;
        private const int SineTableMask = SineTableSize - 1;
        private const float SineTableStepsPerRadian = SineTableSize / MathHelper.TwoPi;
        private const float QuarterTurn = MathHelper.PiOver2;

        // One full turn of sine values, plus one entry so interpolation never needs to wrap.
        private static readonly float[] SineTable = CreateSineTable();

        #region Angles and directions

        /// <summary>
        /// The unit vector pointing at the game angle.
        /// </summary>
        public static Vector2 AngleToVector(float angle)
        {
            return new Vector2(MathF.Sin(angle), -MathF.Cos(angle));
        }

        /// <summary>
        /// The vector of the given length pointing at the game angle.
        /// </summary>
        public static Vector2 AngleToVector(float angle, float length)
        {
            return new Vector2(MathF.Sin(angle) * length, -MathF.Cos(angle) * length);
        }

        /// <summary>
        /// The game angle (-Pi..Pi) of a vector; the reverse of AngleToVector. Zero gives zero.
        /// </summary>
        public static float VectorToAngle(Vector2 vector)
        {
            return MathF.Atan2(vector.X, -vector.Y);
        }

        /// <summary>
        /// AngleToVector through the sine table.
        /// </summary>
        public static Vector2 FastAngleToVector(float angle, float length)
        {
            return new Vector2(FastSin(angle) * length, -FastCos(angle) * length);
        }

        /// <summary>
        /// The mathematical angle (-Pi..Pi, 0 = +X, towards +Y) of a vector.
        /// </summary>
        public static float Atan2(Vector2 vector)
        {
            return MathF.Atan2(vector.Y, vector.X);
        }

        /// <summary>
        /// The vector (cos, sin) * length for a mathematical angle; the reverse of Atan2.
        /// </summary>
        public static Vector2 FastSinCosVector(float angle, float length)
        {
            return new Vector2(FastCos(angle) * length, FastSin(angle) * length);
        }

        /// <summary>
        /// Whether the angle is no further than the threshold from the target angle, either way round.
        /// </summary>
        public static bool IsAngleWithinThreshold(float angle, float targetAngle, float threshold)
        {
            return Math.Abs(MathHelper.WrapAngle(angle - targetAngle)) <= threshold;
        }

        /// <summary>
        /// Turns the angle towards the target angle the shorter way round, by at most maxStep.
        /// </summary>
        public static float RotateTowards(float angle, float targetAngle, float maxStep)
        {
            float difference = MathHelper.WrapAngle(targetAngle - angle);
            if (Math.Abs(difference) <= maxStep)
            {
                return targetAngle;
            }

            return MathHelper.WrapAngle(angle + Math.Sign(difference) * maxStep);
        }

        #endregion

        #region Sine and cosine

        /// <summary>
        /// Sine from a table with linear interpolation (error below 1e-6).
        /// </summary>
        public static float FastSin(float angle)
        {
            float position = angle * SineTableStepsPerRadian;
            float floor = MathF.Floor(position);
            int index = (int)floor & SineTableMask;
            float fraction = position - floor;
            float start = SineTable[index];
            return start + (SineTable[index + 1] - start) * fraction;
        }

        /// <summary>
        /// Cosine from the sine table.
        /// </summary>
        public static float FastCos(float angle)
        {
            return FastSin(angle + QuarterTurn);
        }

        public static void FastSinCos(float angle, out float sin, out float cos)
        {
            sin = FastSin(angle);
            cos = FastCos(angle);
        }

        private static float[] CreateSineTable()
        {
            float[] table = new float[SineTableSize + 1];
            for (int i = 0; i <= SineTableSize; i++)
            {
                table[i] = (float)Math.Sin(i * (2.0 * Math.PI / SineTableSize));
            }
            return table;
        }

        #endregion

        #region Vectors and lines

        /// <summary>
        /// The vector shortened to maxLength if it is longer; otherwise unchanged.
        /// </summary>
        public static Vector2 TruncateVector(Vector2 vector, float maxLength)
        {
            float lengthSquared = vector.LengthSquared();
            if (lengthSquared <= maxLength * maxLength)
            {
                return vector;
            }

            return vector * (maxLength / MathF.Sqrt(lengthSquared));
        }

        /// <summary>
        /// Each component rounded to the nearest whole number.
        /// </summary>
        public static Vector2 Round(Vector2 vector)
        {
            return new Vector2(MathF.Round(vector.X), MathF.Round(vector.Y));
        }

        /// <summary>
        /// Two 2D vectors packed into one shader parameter: (first.X, first.Y, second.X, second.Y).
        /// </summary>
        public static Vector4 CreateSm2Vector4(Vector2 first, Vector2 second)
        {
            return new Vector4(first.X, first.Y, second.X, second.Y);
        }

        /// <summary>
        /// Where the segment lineAStart-lineAEnd crosses the segment lineBStart-lineBEnd, or null if they do not
        /// cross (parallel segments never do).
        /// </summary>
        public static Vector2? FindLineIntersectionPoint(Vector2 lineAStart, Vector2 lineAEnd, Vector2 lineBStart, Vector2 lineBEnd)
        {
            Vector2 directionA = lineAEnd - lineAStart;
            Vector2 directionB = lineBEnd - lineBStart;
            float denominator = Cross(directionA, directionB);
            if (denominator == 0f)
            {
                return null;
            }

            Vector2 startOffset = lineBStart - lineAStart;
            float fractionA = Cross(startOffset, directionB) / denominator;
            float fractionB = Cross(startOffset, directionA) / denominator;
            if (fractionA < 0f || fractionA > 1f || fractionB < 0f || fractionB > 1f)
            {
                return null;
            }

            return lineAStart + directionA * fractionA;
        }

        /// <summary>
        /// Where the endless line through lineAStart and lineAEnd meets the endless line through lineBStart and
        /// lineBEnd. Parallel lines have no such point: lineBStart is returned for them.
        /// </summary>
        public static Vector2 GetLineIntersectionPoint(Vector2 lineAStart, Vector2 lineAEnd, Vector2 lineBStart, Vector2 lineBEnd)
        {
            Vector2 directionA = lineAEnd - lineAStart;
            Vector2 directionB = lineBEnd - lineBStart;
            float denominator = Cross(directionA, directionB);
            if (denominator == 0f)
            {
                return lineBStart;
            }

            float fractionA = Cross(lineBStart - lineAStart, directionB) / denominator;
            return lineAStart + directionA * fractionA;
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        #endregion

        #region Numbers

        public static int Sqr(int value)
        {
            return value * value;
        }

        public static float Sqr(float value)
        {
            return value * value;
        }

        public static double Sqr(double value)
        {
            return value * value;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static double Clamp(double value, double min, double max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Max(float value1, float value2, float value3)
        {
            return Math.Max(Math.Max(value1, value2), value3);
        }

        /// <summary>
        /// The n-th root of the value, e.g. the per-step factor that multiplies up to the value over n steps.
        /// </summary>
        public static float NthRoot(float value, float n)
        {
            return (float)Math.Pow(value, 1.0 / n);
        }

        /// <summary>
        /// Moves the value the given fraction of the way to the target, and straight onto the target once it is
        /// within jumpSize of it (so the approach ends).
        /// </summary>
        public static float Lerp(float value, float target, float amount, float jumpSize)
        {
            if (Math.Abs(target - value) <= jumpSize)
            {
                return target;
            }

            return value + (target - value) * amount;
        }

        /// <summary>
        /// The value rounded to the nearest multiple of step.
        /// </summary>
        public static float RoundTo(float value, float step)
        {
            return MathF.Round(value / step) * step;
        }

        /// <summary>
        /// The value as a fraction of range (value / range); 0 when the range is 0.
        /// </summary>
        public static float ConvertToUnit(float value, float range)
        {
            return range == 0f ? 0f : value / range;
        }

        /// <summary>
        /// A fraction (normally 0..1) scaled up to range and rounded to the nearest whole number.
        /// </summary>
        public static int ConvertFromUnit(float unitValue, float range)
        {
            return (int)MathF.Round(unitValue * range, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Reflects the value back into min..max at whichever end it passes, as often as needed.
        /// </summary>
        public static int MirrorWrap(int value, int min, int max)
        {
            if (max <= min)
            {
                return min;
            }

            int span = max - min;
            int offset = Math.Abs(value - min) % (2 * span);
            return min + (offset <= span ? offset : 2 * span - offset);
        }

        #endregion
    }
}
