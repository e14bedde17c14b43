/*
 * Defines disposable logic bound to one target game object, with an Update call and hooks for
 * collisions and damage.
 */
using System;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Server.Models.GameObjects;

namespace FinalDays.Server.Services.GameObjects.Behaviours
{
    interface IBehaviour : IDisposable
    {
        GameObject TargetObject { get; }

        void Update();

        void OnCollision(GameObject collidedWith);

        void OnDamage(DamageDetail damageDetail);
    }
}
