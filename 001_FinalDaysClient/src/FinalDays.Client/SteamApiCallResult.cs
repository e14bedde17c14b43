namespace FinalDays.Client
{
    /// <summary>
    /// The outcome of an awaited Steam API call: its result, or an IO failure, or a time-out.
    /// </summary>
    struct SteamApiCallResult<T>
    {
        public static SteamApiCallResult<T> Timeout => new SteamApiCallResult<T> { DidTimeout = true };

        public T Param { get; private set; }
        public bool IoFailure { get; private set; }
        public bool DidTimeout { get; private set; }

        public SteamApiCallResult(T param, bool ioFailure)
        {
            Param = param;
            IoFailure = ioFailure;
            DidTimeout = false;
        }
    }
}
