using System;
using System.Collections.Generic;

using FarseerPhysics.Collision;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;

using FinalDays.Common.Models;

using Microsoft.Xna.Framework;

namespace FinalDays.Common.Extensions
{
	/// <summary>
	/// Query and ray-cast callbacks are cached static delegates that read per-thread fields, so no
	/// closure is allocated per call. A filter passed in must not start another query or ray cast
	/// on the same thread, because that would overwrite the shared fields mid-query.
	/// </summary>
	public static class FarseerPhysicsExtensions
	{
		private static readonly Shape PointShape = new CircleShape(Settings.Epsilon, 1.0f); // Shape radius must not be zero

		#region Callbacks

		/// <summary>
		/// [ThreadStatic] fields start as null on every thread, since field initializers run only
		/// once, which is why each user creates its buffer lazily.
		/// </summary>
		[ThreadStatic]
		private static DistanceInput _distanceInput;

		[ThreadStatic]
		private static List<RayCastCollision> RayCastCollisions;

		[ThreadStatic]
		private static RayCastCollision? _rayCastCollision;

		[ThreadStatic]
		private static Func<Fixture, bool> _rayCastCanCollideWithFunc;

		[ThreadStatic]
		private static Func<Fixture, bool> _doesQueryIncludeFunc;

		[ThreadStatic]
		private static Fixture _foundFixture;

		[ThreadStatic]
		private static List<Fixture> _foundFixtures;

		//return 0 to terminate, return -1 to ignore this shape, return fraction to mark current closest hit
		private static readonly Func<Fixture, Vector2, Vector2, float, float> RayCastToClosestCallback =
			(fixture, point, normal, fraction) =>
			{
				if (!_rayCastCanCollideWithFunc(fixture))
					return -1.0f; // Ignore fixture

				// Returning the fraction clips the ray to this hit, so any later report is nearer.
				// The last value stored is therefore the closest accepted hit.
				_rayCastCollision = new RayCastCollision(fixture, point, normal, fraction);

				return fraction;
			};

		// With ray cast: return -1 ignore, return 0 to terminate, return fraction to clip ray for closest hit, return 1 to continue
		private static readonly Func<Fixture, Vector2, Vector2, float, float> RayCastToFirstCallback =
			(fixture, point, normal, fraction) =>
			{
				if (!_rayCastCanCollideWithFunc(fixture))
					return -1.0f; // Ignore fixture

				_rayCastCollision = new RayCastCollision(fixture, point, normal, fraction);

				// Returning 0 stops at the first accepted report, which is not necessarily the
				// nearest fixture along the ray.
				return 0.0f;
			};

		//return 0 to terminate, return -1 to ignore this shape, return fraction to mark current closest hit
		private static readonly Func<Fixture, Vector2, Vector2, float, float> RayCastToAllCallback =
			(fixture, point, normal, fraction) =>
			{
				if (_rayCastCanCollideWithFunc(fixture))
					RayCastCollisions.Add(new RayCastCollision(fixture, point, normal, fraction));

				// Returning -1 leaves the ray unclipped, so every accepted hit is collected, in
				// the order the world reports them rather than sorted by fraction.
				return -1.0f;
			};

		private static readonly Func<Fixture, bool> FindFirstCallback =
			(fixture) =>
			{
				if (_doesQueryIncludeFunc(fixture))
				{
					_foundFixture = fixture;
					// Returning false ends the AABB query after the first match.
					return false;
				}
				return true;
			};

		private static readonly Func<Fixture, bool> FindAllCallback =
			(fixture) =>
			{
				if (_doesQueryIncludeFunc(fixture))
					_foundFixtures.Add(fixture);

				return true;
			};

		#endregion

		#region ContactEdgeExtensions

		public static ContactEdgeEnumerator GetEnumerator(this ContactEdge contactEdge)
		{
			return new ContactEdgeEnumerator(contactEdge);
		}

		#endregion

		#region Contact Extensions

		/// <summary>
		/// Returns the first world point of the contact,
		/// good for spawning decals on collisions.
		/// </summary>
		public static Vector2 GetContactPoint(this Contact contact)
		{
			Vector2 normal;
			FixedArray2<Vector2> contactPoints;
			contact.GetWorldManifold(out normal, out contactPoints);
			return contactPoints[0];
		}

		#endregion Contact Extensions

		#region Fixture Extensions

		/// <summary>
		/// Gets circle with positions relative to world rather than relative to body origin.
		/// </summary>
		public static Vector2 GetWorldPosition(this CircleShape circle, Body body)
		{
			Transform xf;
			body.GetTransform(out xf);
			return MathUtils.Mul(ref xf, circle.Position);
		}

		/// <summary>
		/// If the collision categories of the fixture intersect with the collides with collision categories of the other fixture.
		/// </summary>
		public static Boolean CanCollideWith(this Fixture fixture, Fixture otherFixture)
		{
			return (fixture.CollidesWith & otherFixture.CollisionCategories) != Category.None && (fixture.CollisionCategories & otherFixture.CollidesWith) != Category.None;
		}

		#endregion Fixture Extensions

		#region Contact Extensions

		/// <summary>
		/// Checks if the specified fixture is contained within this contact.
		/// </summary>
		public static Boolean Contains(this Contact contact, Fixture fixture)
		{
			return contact.FixtureA == fixture || contact.FixtureB == fixture;
		}

		/// <summary>
		/// Returns a Body that is not the body specified. Assumes the contact contains the specified body.
		/// </summary>
		public static Body OtherBody(this Contact contact, Body body)
		{
			// If the body belongs to neither fixture, this returns FixtureA's body.
			return body != contact.FixtureA.Body ? contact.FixtureA.Body : contact.FixtureB.Body;
		}

		#endregion Contact Extensions

		#region Body Extensions

		/// <summary>
		/// Returns true if this and other fixtures are come into physical contact and are touching.
		/// Test can only work with contact events - fixtures not resting against eachother or
		/// fixtures separated by thin air will return false!
		/// </summary>
		public static Boolean IsTouching(this Fixture fixture, Fixture otherFixture)
		{
			// Only contacts on this fixture's body are scanned. The contact must be touching and
			// must hold both fixtures.
			foreach (ContactEdge contactEdge in fixture.Body.ContactList.GetEnumerator())
			{
				Contact contact = contactEdge.Contact;

				if (contact.IsTouching && contact.Contains(fixture) && contact.Contains(otherFixture))
					return true;
			}

			return false;
		}

		public static Single GetDampedSpeed(this Body body, Single speed)
		{
			return speed * GetDampingFactor(body.LinearDamping);
		}

		public static Single GetUndampedSpeed(this Body body, Single dampedSpeed)
		{
			return dampedSpeed / GetDampingFactor(body.LinearDamping);
		}

		/// <summary>
		/// 0.016666668 is 1/60, which assumes a 60 Hz step. For example, damping 0.75 gives 1 -
		/// 0.0125 = 0.9875. Damping of 60 or more clamps the factor to 0.
		/// </summary>
		private static Single GetDampingFactor(Single damping)
		{
			return MathUtils.Clamp(1.0f - 0.016666668f * damping, 0.0f, 1.0f);
		}

		public static void ApplyConstantLinearVelocity(this Body body, Vector2 desiredVelocity)
		{
			// Limit the new velocity to the maximum of either past velocity or new velocity.
			Single maxVelocity = Math.Max(body.LinearVelocity.Length(), desiredVelocity.Length());
			// For example, a current velocity of (3,0) plus a desired (4,0) gives (7,0), truncated
			// to length 4.
			body.LinearVelocity = (body.LinearVelocity + desiredVelocity).Truncated(maxVelocity);
		}

		public static void ThrowTowards(this Body body, Vector2 targetPosition, Single landingSpeed)
		{
			// The damping must be set before dampingFactor is computed below, because that value
			// is read back from the body.
			body.LinearDamping = 0.75f;

			Vector2 translation = targetPosition - body.Position;
			Single translationLength = translation.Length();
			// This works backwards from the landing speed one 1/60 s step at a time. Each step
			// covers speed units and divides out one step of damping (×1/0.9875 ≈ 1.0127 at 0.75),
			// until the distance is used up. A landing speed of 0 skips the loop and leaves a zero
			// velocity.
			Single speed = landingSpeed * 0.016666668f;
			Single dampingFactor = 1.0f / (1.0f - 0.016666668f * body.LinearDamping);
			while (translationLength > 0.0f && speed > 0.0f)
			{
				translationLength -= speed;
				speed *= dampingFactor;
			}
			// The per-step speed is converted back to units per second.
			body.LinearVelocity = translation.Resized(speed * 60.0f);
		}

		public static void CopyPhysicsFromOtherBodyIgnoringContacts(this Body body, Body otherBody)
		{
			// The transform is reset only when the pose actually differs.
			if (body.Position != otherBody.Position || body.Rotation != otherBody.Rotation)
				body.SetTransformIgnoreContacts(otherBody.Position, otherBody.Rotation);

			body.LinearVelocity = otherBody.LinearVelocity;
			body.AngularVelocity = otherBody.AngularVelocity;
		}

		public static void SetTransformIgnoreContacts(this Body body, Vector2 position)
		{
			body.SetTransformIgnoreContacts(ref position, body.Rotation);
		}

		public static void SetTransformIgnoreContacts(this Body body, Vector2 position, Single angle)
		{
			body.SetTransformIgnoreContacts(ref position, angle);
		}

		public static void TranslateIgnoringContacts(this Body body, Vector2 position)
		{
			// A zero offset leaves the body untouched.
			if (position.X == 0 && position.Y == 0)
				return;

			position.X += body.Position.X;
			position.Y += body.Position.Y;
			body.SetTransformIgnoreContacts(ref position, body.Rotation);
		}

		public static void TranslateAndRotateIgnoringContacts(this Body body, Vector2 position, Single angle)
		{
			if (position.X == 0 && position.Y == 0 && angle == 0)
				return;

			position.X += body.Position.X;
			position.Y += body.Position.Y;
			body.SetTransformIgnoreContacts(ref position, body.Rotation + angle);
		}

		#endregion Body Extensions

		#region Joint Extensions

		public static void SetMotorDirection(this PrismaticJoint joint, Boolean isReversed)
		{
			Int32 currentMotorSpeedSign = Math.Sign(joint.MotorSpeed);
			// A speed of zero keeps its sign of 0, so it is left unchanged.
			if (currentMotorSpeedSign == 0) // Neither clockwise nor counter clockwise, hence rotation should not happen
				return;

			Int32 desiredMotorSpeedSign = isReversed ? -1 : 1;
			if (currentMotorSpeedSign != desiredMotorSpeedSign) // Desired motor is at opposite direction
				joint.MotorSpeed *= -1.0f;
		}

		#endregion Joint Extensions

		#region World Extensions

		public static Single DistanceBetween(this Fixture fixture, Fixture otherFixture)
		{
			// A single DistanceInput per thread is reused for every call.
			if (_distanceInput == null)
				_distanceInput = new DistanceInput();

			// Child index 0 means only the first child of a multi-child shape is measured.
			_distanceInput.ProxyA.Set(fixture.Shape, 0);
			_distanceInput.ProxyB.Set(otherFixture.Shape, 0);
			fixture.Body.GetTransform(out _distanceInput.TransformA);
			otherFixture.Body.GetTransform(out _distanceInput.TransformB);
			// Radii are included, so circle and polygon skins count towards the distance.
			_distanceInput.UseRadii = true;

			DistanceOutput distanceOutput;
			SimplexCache simplexCache;
			Distance.ComputeDistance(out distanceOutput, out simplexCache, _distanceInput);

			return distanceOutput.Distance;
		}

		public static Single DistanceBetween(this Fixture fixture, Vector2 point)
		{
			if (_distanceInput == null)
				_distanceInput = new DistanceInput();

			_distanceInput.ProxyA.Set(fixture.Shape, 0);
			// The point is a circle of radius Settings.Epsilon, so the result can differ from the
			// true point distance by up to that radius.
			_distanceInput.ProxyB.Set(PointShape, 0);
			fixture.Body.GetTransform(out _distanceInput.TransformA);

			Transform pointTransform = new Transform();
			pointTransform.Set(point, 0);
			_distanceInput.TransformB = pointTransform;
			_distanceInput.UseRadii = true;

			DistanceOutput distanceOutput;
			SimplexCache simplexCache;
			Distance.ComputeDistance(out distanceOutput, out simplexCache, _distanceInput);

			return distanceOutput.Distance;
		}

		/// <summary>
		/// Ray-cast the world for the closest fixture in the path of the ray.
		/// The ray-cast ignores shapes that contain the starting point.
		/// </summary>
		public static RayCastCollision? RayCastToClosest(this World world, Vector2 startPosition, Vector2 endPosition, Func<Fixture, Boolean> canCollideWithFunc)
		{
			// This is reset before each cast so that a miss returns null instead of an earlier
			// hit.
			_rayCastCollision = null;
			_rayCastCanCollideWithFunc = canCollideWithFunc;

			world.RayCast(RayCastToClosestCallback, startPosition, endPosition);

			return _rayCastCollision;
		}

		public static Boolean DoesRayCastCollide(this World world, List<Fixture> fixtures, LineSegment line)
		{
			RayCastOutput rayOutput;
			RayCastInput rayInput = new RayCastInput
									{
										Point1 = line.Point1,
										Point2 = line.Point2,
										MaxFraction = 1.0f
									};

			// The world is not queried here. Only the given fixtures are tested, each against
			// child 0 over the whole segment.
			foreach (Fixture fixture in fixtures)
				if (fixture.RayCast(out rayOutput, ref rayInput, 0))
					return true;

			return false;
		}

		public static Boolean DoesRayCastCollide(this World world, LineSegment line, Func<Fixture, Boolean> canCollideWithFunc)
		{
			return world.DoesRayCastCollide(line.Point1, line.Point2, canCollideWithFunc);
		}

		/// <summary>
		/// Ray-cast the world for whether something is in the path of the ray.
		/// The ray-cast ignores shapes that contain the starting point.
		/// </summary>
		public static Boolean DoesRayCastCollide(this World world, Vector2 startPosition, Vector2 endPosition, Func<Fixture, Boolean> canCollideWithFunc)
		{
			return world.RayCastToFirst(startPosition, endPosition, canCollideWithFunc) != null;
		}

		/// <summary>
		/// Ray-cast the world for the first fixture in the path of the ray.
		/// The ray-cast ignores shapes that contain the starting point.
		/// </summary>
		public static RayCastCollision? RayCastToFirst(this World world, Vector2 startPosition, Vector2 endPosition, Func<Fixture, Boolean> canCollideWithFunc)
		{
			_rayCastCollision = null;
			_rayCastCanCollideWithFunc = canCollideWithFunc;

			world.RayCast(RayCastToFirstCallback, startPosition, endPosition);

			return _rayCastCollision;
		}

		/// <summary>
		/// Ray-cast the world for all fixtures in the path of the ray.
		/// The ray-cast ignores shapes that contain the starting point.
		/// </summary>
		public static IReadOnlyCollection<RayCastCollision> RayCastToAll(this World world, Vector2 startPosition, Vector2 endPosition, Func<Fixture, Boolean> canCollideWithFunc)
		{
			// The returned list is this thread's shared buffer. The next call on the thread clears
			// it, so callers must copy it if they want to keep it.
			if (RayCastCollisions == null)
				RayCastCollisions = new List<RayCastCollision>();
			else
				RayCastCollisions.Clear();

			_rayCastCanCollideWithFunc = canCollideWithFunc;

			world.RayCast(RayCastToAllCallback, startPosition, endPosition);

			return RayCastCollisions;
		}

		/// <summary>
		/// Checks if there is a fixture within the area that satisfies the include function.
		/// </summary>
		public static Boolean DoesAreaContain(this World world, ref AABB area, Func<Fixture, Boolean> isIncludedFunc)
		{
			return world.FindFirst(ref area, isIncludedFunc) != null;
		}

		public static Fixture FindFirst(this World world, ref AABB area, Func<Fixture, Boolean> isIncludedFunc)
		{
			_foundFixture = null;
			_doesQueryIncludeFunc = isIncludedFunc;

			world.QueryAABB(FindFirstCallback, ref area);

			return _foundFixture;
		}

		public static List<Fixture> FindPotentialRayCastCandidates(this World world, Vector2 startPosition, Vector2 endPosition, Func<Fixture, Boolean> isIncludedFunc)
		{
			Vector2 areaStart = Vector2.Min(startPosition, endPosition);
			Vector2 areaEnd = Vector2.Max(startPosition, endPosition);

			// A flat segment would give a zero-width box. That axis is widened to
			// Settings.Epsilon, centred on the segment. For example, X of 5 and 5 becomes 5 - ε/2
			// to 5 + ε/2.
			if (Math.Abs(areaStart.X - areaEnd.X) < Settings.Epsilon)
			{
				areaStart.X = ((areaStart.X + areaEnd.X) - Settings.Epsilon) / 2.0f;
				areaEnd.X = areaStart.X + Settings.Epsilon;
			}
			if (Math.Abs(areaStart.Y - areaEnd.Y) < Settings.Epsilon)
			{
				areaStart.Y = ((areaStart.Y + areaEnd.Y) - Settings.Epsilon) / 2.0f;
				areaEnd.Y = areaStart.Y + Settings.Epsilon;
			}

			AABB area = new AABB(areaStart, areaEnd);

			return world.FindAll(ref area, isIncludedFunc);
		}

		/// <summary>
		/// Finds all fixtures within the area that satisfy the include function.
		/// </summary>
		public static List<Fixture> FindAll(this World world, ref AABB area, Func<Fixture, Boolean> isIncludedFunc)
		{
			// The returned list is this thread's shared buffer and is cleared by the next FindAll
			// or FindPotentialRayCastCandidates call on the thread.
			if (_foundFixtures == null)
				_foundFixtures = new List<Fixture>();
			else
				_foundFixtures.Clear();

			_doesQueryIncludeFunc = isIncludedFunc;

			world.QueryAABB(FindAllCallback, ref area);

			return _foundFixtures;
		}

		#endregion World Extensions
	}
}
