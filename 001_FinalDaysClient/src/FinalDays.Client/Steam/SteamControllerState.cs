/*
 * Tracks one Steam controller's input by keeping the current and previous frame's data, plus the
 * bound physical origins, for every analog and digital action handle listed by
 * SteamControllerHelper. The constructor seeds every dictionary with one entry per handle, so the
 * lookup methods work only for those handles. Update is meant to run once per frame. It copies
 * current into last, polls Steam for fresh data, cancels conflicting menu directions and re-reads
 * origins at most about once a second. IsPressed, WasJustPressed and GetAnalogValue then read
 * these snapshots without calling Steam.
 */
using Steamworks;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Client.Steam
{
    class SteamControllerState
    {
        public ControllerHandle_t Handle => _controllerHandle;

        public int InternalId { get; }

        /// <summary>
        /// Set to the menu action set in the constructor; this class stores it but never reads it
        /// back itself.
        /// </summary>
        public ControllerActionSetHandle_t CurrentActionSet { get; set; }

        /// <summary>
        /// Not changed anywhere in this class; whoever owns the instance sets it.
        /// </summary>
        public bool IsConnected { get; set; }

        public SteamControllerState(ControllerHandle_t controllerHandler, int internalId)
        {
            _controllerHandle = controllerHandler;
            InternalId = internalId;
            
            // Every state and origin dictionary gets an entry for each handle up front, so the
            // indexers used by the query methods find it; a handle missing from
            // SteamControllerHelper's arrays throws KeyNotFoundException.
            var analogActionCount = SteamControllerHelper.AnalogActionHandles.Length;
            _currentAnalogStates = new Dictionary<ControllerAnalogActionHandle_t, ControllerAnalogActionData_t>(analogActionCount);
            _lastAnalogStates = new Dictionary<ControllerAnalogActionHandle_t, ControllerAnalogActionData_t>(analogActionCount);
            _analogActionOrigins = new Dictionary<ControllerAnalogActionHandle_t, List<EControllerActionOrigin>>(analogActionCount);
            for (var i = 0; i < analogActionCount; i++)
            {
                var actionHandle = SteamControllerHelper.AnalogActionHandles[i];
                // Default data has bActive 0, so before the first Update every digital action
                // reads as not pressed and every analog action as Vector2.Zero.
                _currentAnalogStates.Add(actionHandle, default (ControllerAnalogActionData_t));
                _lastAnalogStates.Add(actionHandle, default (ControllerAnalogActionData_t));
                _analogActionOrigins.Add(actionHandle, new List<EControllerActionOrigin>());
            }

            var digitalActionCount = SteamControllerHelper.DigitalActionHandles.Length;
            _currentDigitalStates = new Dictionary<ControllerDigitalActionHandle_t, ControllerDigitalActionData_t>(digitalActionCount);
            _lastDigitalStates = new Dictionary<ControllerDigitalActionHandle_t, ControllerDigitalActionData_t>(digitalActionCount);
            _digitalActionOrigins = new Dictionary<ControllerDigitalActionHandle_t, List<EControllerActionOrigin>>(digitalActionCount);
            for (var i = 0; i < digitalActionCount; i++)
            {
                var actionHandle = SteamControllerHelper.DigitalActionHandles[i];
                _currentDigitalStates.Add(actionHandle, default (ControllerDigitalActionData_t));
                _lastDigitalStates.Add(actionHandle, default (ControllerDigitalActionData_t));
                _digitalActionOrigins.Add(actionHandle, new List<EControllerActionOrigin>());
            }

            CurrentActionSet = ActionSetMenu.Handle;
            // Origins are queried at once so the lists are filled and _lastOriginRefreshAt is set
            // before the first Update compares against it.
            RefreshOrigins();
        }

        public void RefreshOrigins()
        {
            // One 8-slot buffer is reused for every action: Steam writes origins into it and
            // returns how many it wrote, and PopulateActionOrigins copies exactly that many before
            // the next call overwrites the buffer.
            var actionOrigins = new EControllerActionOrigin[8];

            for (var i = 0; i < SteamControllerHelper.DigitalActionHandles.Length; i++)
            {
                var digitalActionHandle = SteamControllerHelper.DigitalActionHandles[i];
                // DigitalActionParents and DigitalActionHandles are read by the same index, so the
                // parent array must line up with the handle array and be at least as long.
                var count = SteamController.GetDigitalActionOrigins(_controllerHandle, 
                    SteamControllerHelper.DigitalActionParents[i], digitalActionHandle, actionOrigins);

                PopulateActionOrigins(_digitalActionOrigins[digitalActionHandle], actionOrigins, count);
            }

            for (var i = 0; i < SteamControllerHelper.AnalogActionHandles.Length; i++)
            {
                var analogActionHandle = SteamControllerHelper.AnalogActionHandles[i];
                var count = SteamController.GetAnalogActionOrigins(_controllerHandle,
                    SteamControllerHelper.AnalogActionParents[i], analogActionHandle, actionOrigins);

                PopulateActionOrigins(_analogActionOrigins[analogActionHandle], actionOrigins, count);
            }

            _lastOriginRefreshAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Refills the existing list in place rather than replacing it, so a list obtained earlier
        /// from an origin getter sees the new values; a count of zero or less leaves it empty.
        /// </summary>
        private static void PopulateActionOrigins(List<EControllerActionOrigin> destination, EControllerActionOrigin[] source, int count)
        {
            destination.Clear();
            if (count <= 0)
            {
                return;
            }

            // Raising capacity first avoids reallocations during the Add loop; for example, a
            // count of 3 on an empty list sets capacity 3, then adds source[0] to source[2].
            if (destination.Capacity < count)
            {
                destination.Capacity = count;
            }

            for (var i = 0; i < count; i++)
            {
                destination.Add(source[i]);
            }
        }

        public void Update()
        {
            // Last must be copied before current is overwritten, otherwise both snapshots would
            // hold this frame's data and WasJustPressed could never return true.
            SetLastStates();
            SetCurrentStates();
            // Origins are re-read on a time throttle instead of every frame: with a refresh at
            // t=0, calls at 0.4 s and 0.9 s skip it and the first call at 1.0 s or later
            // refreshes.
            if ((DateTime.UtcNow - _lastOriginRefreshAt).TotalSeconds >= 1)
            {
                RefreshOrigins();
            }
        }

        /// <summary>
        /// Public, so calling it outside Update makes last equal current, and WasJustPressed
        /// returns false until the next poll changes current.
        /// </summary>
        public void SetLastStates()
        {
            foreach (var analogState in _currentAnalogStates)
            {
                _lastAnalogStates[analogState.Key] = analogState.Value;
            }

            foreach (var digitalState in _currentDigitalStates)
            {
                _lastDigitalStates[digitalState.Key] = digitalState.Value;
            }
        }

        private void SetCurrentStates()
        {
            foreach (var analogState in SteamControllerHelper.AnalogActionHandles)
            {
                _currentAnalogStates[analogState] = SteamController.GetAnalogActionData(_controllerHandle, analogState);
            }

            foreach (var digitalState in SteamControllerHelper.DigitalActionHandles)
            {
                _currentDigitalStates[digitalState] = SteamController.GetDigitalActionData(_controllerHandle, digitalState);
            }

            // Runs after all digital actions are polled, so IsPressed and WasJustPressed see the
            // filtered values for the rest of the frame.
            FilterMenuNavigationActions();
        }

        private void FilterMenuNavigationActions()
        {
            var directionsPressed = 0;

            if (IsPressed(ActionSetMenu.ActionUp)) directionsPressed++;
            if (IsPressed(ActionSetMenu.ActionDown)) directionsPressed++;
            if (IsPressed(ActionSetMenu.ActionLeft)) directionsPressed++;
            if (IsPressed(ActionSetMenu.ActionRight)) directionsPressed++;

            // With Up and Right both held the count is 2, so all four directions are forced to
            // active but released below; a single direction passes through unchanged.
            if (directionsPressed <= 1) return;

            // When multiple directions are pressed, they cancel each other (otherwise the menu gets
            // confused when you press and release diagonally).
            _currentDigitalStates[ActionSetMenu.ActionUp] = new ControllerDigitalActionData_t
            {
                bActive = 1,
                bState = 0
            };

            _currentDigitalStates[ActionSetMenu.ActionDown] = new ControllerDigitalActionData_t
            {
                bActive = 1,
                bState = 0
            };

            _currentDigitalStates[ActionSetMenu.ActionLeft] = new ControllerDigitalActionData_t
            {
                bActive = 1,
                bState = 0
            };

            _currentDigitalStates[ActionSetMenu.ActionRight] = new ControllerDigitalActionData_t
            {
                bActive = 1,
                bState = 0
            };
        }

        /// <summary>
        /// A press counts only while the action is active (bActive non-zero) and its state is
        /// non-zero.
        /// </summary>
        public bool IsPressed(ControllerDigitalActionHandle_t actionHandle)
        {
            var action = _currentDigitalStates[actionHandle];
            return action.bActive != 0 && action.bState != 0;
        }

        /// <summary>
        /// Detects a released-to-pressed edge between the last two polls; if the action was
        /// inactive in either poll the result is false.
        /// </summary>
        public bool WasJustPressed(ControllerDigitalActionHandle_t actionHandle)
        {
            var lastAction = _lastDigitalStates[actionHandle];
            var currentAction = _currentDigitalStates[actionHandle];

            if (lastAction.bActive == 0 || currentAction.bActive == 0)
            {
                return false;
            }

            return lastAction.bState == 0 && currentAction.bState != 0;
        }

        /// <summary>
        /// Inactive analog actions read as zero, so callers need no separate bActive check;
        /// otherwise x and y are returned as Steam reports them.
        /// </summary>
        public Vector2 GetAnalogValue(ControllerAnalogActionHandle_t actionHandle)
        {
            var data = _currentAnalogStates[actionHandle];
            if (data.bActive == 0)
            {
                return Vector2.Zero;
            }

            return new Vector2(data.x, data.y);
        }

        /// <summary>
        /// Returns the stored list itself, which RefreshOrigins clears and refills, so its contents
        /// can change after a later Update.
        /// </summary>
        public List<EControllerActionOrigin> GetAnalogActionOrigins(ControllerAnalogActionHandle_t actionHandle)
        {
            return _analogActionOrigins[actionHandle];
        }

        public List<EControllerActionOrigin> GetDigitalActionOrigins(ControllerDigitalActionHandle_t actionHandle)
        {
            return _digitalActionOrigins[actionHandle];
        }

        private readonly ControllerHandle_t _controllerHandle;
        private readonly Dictionary<ControllerAnalogActionHandle_t, ControllerAnalogActionData_t> _currentAnalogStates;
        private readonly Dictionary<ControllerAnalogActionHandle_t, ControllerAnalogActionData_t> _lastAnalogStates;
        private readonly Dictionary<ControllerDigitalActionHandle_t, ControllerDigitalActionData_t> _currentDigitalStates;
        private readonly Dictionary<ControllerDigitalActionHandle_t, ControllerDigitalActionData_t> _lastDigitalStates;
        private readonly Dictionary<ControllerAnalogActionHandle_t, List<EControllerActionOrigin>> _analogActionOrigins;
        private readonly Dictionary<ControllerDigitalActionHandle_t, List<EControllerActionOrigin>> _digitalActionOrigins;
        /// <summary>
        /// UTC time of the last RefreshOrigins call, compared in Update to throttle origin queries.
        /// </summary>
        private DateTime _lastOriginRefreshAt;
    }
}
