/*
 * Achievement ids that start at 1 and keep counting up, with gaps where values are set explicitly.
 */
namespace FinalDays.Common.Models.Stats
{
    public enum AchievementType
    {
        WelcomeToYourFinalDays = 1,
        Rescued,
        FireInTheHole,
        BangForBuck,
        RevengeFromTheGrave,
        ImTakingYouWithMe,
        ThinkingOutsideTheBarrel,
        BarrelOFun,
        BarrelOfDoom,
        Remodelling,
        SharingIsCaring,
        CrossroadsSurvivor,
        TheWallSurvivor,
        CompoundSurvivor,
        HotelFloorSurvivor,
        HouseSurvivor,
        CarParkSurvivor,
        DuplexSurvivor,
        MallSurvivor,
        GraveyardSurvivor,
        HospitalSurvivor,
        FirstDay,
        LikeARecordBaby,
        /// <summary>
        /// Explicit values leave gaps: no member has 24 to 27 after LikeARecordBaby (23), and none
        /// has 29 to 39 before Toasty.
        /// </summary>
        GrievousBodilyHarm = 28,
        Toasty = 40,
        /// <summary>
        /// Implicit members continue from Toasty (40), so BarbecuePit is 41, Eradicator 42 and
        /// Escaped 43.
        /// </summary>
        BarbecuePit,
        Eradicator,
        Escaped,

        // Client name
        TrainingComplete = WelcomeToYourFinalDays
    }
}
