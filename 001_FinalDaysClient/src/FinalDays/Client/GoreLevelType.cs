namespace FinalDays.Client
{
    /// <summary>
    /// Explicit int values keep the stored numbers fixed if members are reordered.
    /// </summary>
    public enum GoreLevelType : int
    {
        // ReSharper disable InconsistentNaming
        Off = 0,
        Green_Blood = 1,
        Blood_Only = 2,
        Blood_And_Gore = 3
        // ReSharper restore InconsistentNaming
    }
}
