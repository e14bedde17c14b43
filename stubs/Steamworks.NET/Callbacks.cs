// Replacement for Steamworks.NET, written for Final Days from the game's calls: callback and call-result
// registration, and the queue that SteamAPI.RunCallbacks / GameServer.RunCallbacks empties.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// Holds posted callbacks and finished API calls until the owner's RunCallbacks delivers them.
    /// Posting and registering may happen on any thread; delivery runs on the thread that calls Run.
    /// </summary>
    internal sealed class CallbackPump
    {
        public static readonly CallbackPump Client = new CallbackPump();
        public static readonly CallbackPump GameServer = new CallbackPump();

        // Results that nobody has claimed after this long are dropped.
        static readonly TimeSpan UnclaimedResultLifetime = TimeSpan.FromMinutes(1);

        sealed class FinishedCall
        {
            public object Payload;
            public bool IoFailure;
            public DateTime FinishedAt;
        }

        readonly object _lock = new object();
        readonly Queue<object> _posted = new Queue<object>();
        readonly Dictionary<Type, List<ICallbackTarget>> _listeners = new Dictionary<Type, List<ICallbackTarget>>();
        readonly Dictionary<ulong, FinishedCall> _finished = new Dictionary<ulong, FinishedCall>();
        readonly Dictionary<ulong, ICallResultTarget> _waiting = new Dictionary<ulong, ICallResultTarget>();
        ulong _lastCallId;

        /// <summary>Queues a callback for every listener of its type.</summary>
        public void Post(object payload)
        {
            lock(_lock)
                _posted.Enqueue(payload);
        }

        /// <summary>Records the result of an API call that finished at once and returns its handle.</summary>
        public SteamAPICall_t Finish(object payload, bool ioFailure = false)
        {
            lock(_lock)
            {
                ulong id = ++_lastCallId;
                _finished[id] = new FinishedCall { Payload = payload, IoFailure = ioFailure, FinishedAt = DateTime.UtcNow };
                return new SteamAPICall_t(id);
            }
        }

        public void Listen(Type type, ICallbackTarget target)
        {
            lock(_lock)
            {
                if(!_listeners.TryGetValue(type, out List<ICallbackTarget> list))
                    _listeners[type] = list = new List<ICallbackTarget>();
                if(!list.Contains(target))
                    list.Add(target);
            }
        }

        public void StopListening(Type type, ICallbackTarget target)
        {
            lock(_lock)
            {
                if(_listeners.TryGetValue(type, out List<ICallbackTarget> list))
                    list.Remove(target);
            }
        }

        public void Await(SteamAPICall_t call, ICallResultTarget target)
        {
            lock(_lock)
                _waiting[call.m_SteamAPICall] = target;
        }

        public void StopAwaiting(SteamAPICall_t call, ICallResultTarget target)
        {
            lock(_lock)
            {
                if(_waiting.TryGetValue(call.m_SteamAPICall, out ICallResultTarget current) && current == target)
                    _waiting.Remove(call.m_SteamAPICall);
            }
        }

        /// <summary>Drops everything queued and every registration (on shutdown).</summary>
        public void Clear()
        {
            lock(_lock)
            {
                _posted.Clear();
                _finished.Clear();
                _waiting.Clear();
            }
        }

        /// <summary>Delivers the callbacks posted so far and the call results whose handle is awaited.</summary>
        public void Run()
        {
            int count;
            lock(_lock)
                count = _posted.Count;

            // One item at a time, outside the lock, so that handlers may post, register or run again.
            for(int i = 0; i < count; i++)
            {
                object payload;
                ICallbackTarget[] targets;
                lock(_lock)
                {
                    if(_posted.Count == 0)
                        break;
                    payload = _posted.Dequeue();
                    targets = _listeners.TryGetValue(payload.GetType(), out List<ICallbackTarget> list)
                        ? list.ToArray()
                        : Array.Empty<ICallbackTarget>();
                }

                foreach(ICallbackTarget target in targets)
                    target.Deliver(payload);
            }

            List<KeyValuePair<ICallResultTarget, FinishedCall>> ready = new List<KeyValuePair<ICallResultTarget, FinishedCall>>();
            lock(_lock)
            {
                DateTime now = DateTime.UtcNow;
                List<ulong> done = new List<ulong>();
                foreach(KeyValuePair<ulong, FinishedCall> pair in _finished)
                {
                    if(_waiting.TryGetValue(pair.Key, out ICallResultTarget target))
                    {
                        _waiting.Remove(pair.Key);
                        ready.Add(new KeyValuePair<ICallResultTarget, FinishedCall>(target, pair.Value));
                        done.Add(pair.Key);
                    }
                    else if(now - pair.Value.FinishedAt > UnclaimedResultLifetime)
                    {
                        done.Add(pair.Key);
                    }
                }
                foreach(ulong id in done)
                    _finished.Remove(id);
            }

            foreach(KeyValuePair<ICallResultTarget, FinishedCall> pair in ready)
                pair.Key.Deliver(pair.Value.Payload, pair.Value.IoFailure);
        }
    }

    internal interface ICallbackTarget
    {
        void Deliver(object payload);
    }

    internal interface ICallResultTarget
    {
        void Deliver(object payload, bool ioFailure);
    }

    /// <summary>Calls a handler for every callback of type T delivered by RunCallbacks while registered.</summary>
    public sealed class Callback<T> : ICallbackTarget, IDisposable
    {
        public delegate void DispatchDelegate(T param);

        readonly CallbackPump _pump;
        DispatchDelegate _func;
        bool _isRegistered;

        public Callback(DispatchDelegate func, bool bGameServer = false)
        {
            _pump = bGameServer ? CallbackPump.GameServer : CallbackPump.Client;
            Register(func);
        }

        /// <summary>Registers a handler for client callbacks of type T.</summary>
        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func, bGameServer: false);

        /// <summary>Registers a handler for game-server callbacks of type T.</summary>
        public static Callback<T> CreateGameServer(DispatchDelegate func) => new Callback<T>(func, bGameServer: true);

        public void Register(DispatchDelegate func)
        {
            if(func == null)
                throw new ArgumentNullException(nameof(func));

            _func = func;
            if(!_isRegistered)
            {
                _pump.Listen(typeof(T), this);
                _isRegistered = true;
            }
        }

        public void Unregister()
        {
            if(!_isRegistered)
                return;

            _pump.StopListening(typeof(T), this);
            _isRegistered = false;
        }

        public void Dispose() => Unregister();

        void ICallbackTarget.Deliver(object payload)
        {
            if(_isRegistered)
                _func?.Invoke((T)payload);
        }
    }

    /// <summary>Calls a handler once, when RunCallbacks delivers the result of the API call given to Set.</summary>
    public sealed class CallResult<T> : ICallResultTarget, IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        readonly CallbackPump _pump = CallbackPump.Client;
        APIDispatchDelegate _func;
        SteamAPICall_t _call = SteamAPICall_t.Invalid;

        public CallResult(APIDispatchDelegate func = null)
        {
            _func = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        /// <summary>Waits for hAPICall (replacing any call waited for before); func, when given, replaces the handler.</summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if(func != null)
                _func = func;

            Cancel();
            _call = hAPICall;
            if(hAPICall != SteamAPICall_t.Invalid)
                _pump.Await(hAPICall, this);
        }

        public bool IsActive() => _call != SteamAPICall_t.Invalid;

        public void Cancel()
        {
            if(_call == SteamAPICall_t.Invalid)
                return;

            _pump.StopAwaiting(_call, this);
            _call = SteamAPICall_t.Invalid;
        }

        public void Dispose() => Cancel();

        void ICallResultTarget.Deliver(object payload, bool ioFailure)
        {
            _call = SteamAPICall_t.Invalid;

            // A result of another type than the one awaited is reported as an I/O failure.
            if(payload is T result)
                _func?.Invoke(result, ioFailure);
            else
                _func?.Invoke(default(T), true);
        }
    }
}
