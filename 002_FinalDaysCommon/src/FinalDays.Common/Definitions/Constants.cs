namespace FinalDays.Common.Definitions
{
    public static class Constants
    {
        /// <summary>
        /// Code sizes (see LidgrenNetworkExtensions.WriteVariableInt) for object ids, and for the small
        /// differences between consecutive object ids in a packet.
        /// </summary>
        public static readonly int[] ObjectIdCodeSizes = { 10, 6 };
        public static readonly int[] ObjectIdDeltaCodeSizes = { 3, 5 };
    }
}
