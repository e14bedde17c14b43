/*
 * Makes a game object wander. It waits a random 0 to 5 seconds, then heads in a straight line at
 * speed 2 toward a random point inside the map bounds, and picks a new point and delay once it is
 * within 0.1 of that point. A collision with anything other than a Player also picks a new target.
 * SoundAlertDetail is an immutable record of an alert level with passive and high-priority flags.
 */
using System;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.GameObjects.Behaviours
{
    /// <summary>
    /// Passively move around and react to enemies and other actors.
    /// </summary>
    class PassiveBehaviour : IBehaviour
    {
        private readonly GameServer _server;
        private readonly GameObject _gameObject;

        private Vector2 _targetPosition;
        private DateTime _startTime;

        public GameObject TargetObject => null;

        public PassiveBehaviour(GameServer server, GameObject gameObject)
        {
            _server = server;
            _gameObject = gameObject;
            SetTarget();
        }

        private void SetTarget()
        {
            // The start time is pushed into the future, so Move does nothing until it passes.
            var seconds = MyRandom.Instance.NextDouble() * 5;
            _startTime = DateTime.UtcNow.Add(TimeSpan.FromSeconds(seconds));
            _targetPosition = new Vector2(MyRandom.Instance.NextSingle() * _server.MapManager.Map.Width, MyRandom.Instance.NextSingle() * _server.MapManager.Map.Height);
        }

        public void Update()
        {
            Move();
        }

        private void Move()
        {
            // Before the start time, Move leaves the body's velocity and rotation untouched.
            if (DateTime.UtcNow < _startTime)
            {
                return;
            }

            // A squared distance of 0.01 means within 0.1 units.
            if (_gameObject.SquaredDistanceTo(ref _targetPosition) < 0.01f)
            {
                SetTarget();
                return;
            }

            var rotation = MyMath.VectorToAngle(_targetPosition - _gameObject.Body.Position);
            _gameObject.Body.Rotation = rotation;
            // Rotation and velocity are both rewritten each update from the current position, so
            // the heading is recomputed toward the target every step.
            _gameObject.Body.LinearVelocity = MyMath.AngleToVector(rotation, 2);
        }

        public void OnCollision(GameObject collidedWith)
        {
            if (!(collidedWith is Player))
            {
                SetTarget();
            }
        }

        public void Dispose()
        {
            // Nothing to dispose here...
        }

        public void OnDamage(DamageDetail damageDetail)
        {
            // Nothing to do here...
        }
    }
    
    public class SoundAlertDetail
    {
        public float AlertLevel { get; }
        public bool IsPassive { get; }
        public bool IsHighPriority { get; }

        public SoundAlertDetail(float alertLevel, bool isPassive = false, bool isHighPriority = false)
        {
            AlertLevel = alertLevel;
            IsPassive = isPassive;
            IsHighPriority = isHighPriority;
        }
    }
}
