/*
 * Defines Last Stand mission details in two forms: built-in missions made through the Create
 * factory, and custom-map missions whose id is replaced by one derived from the map file's hash.
 * For a custom mission the map loads lazily, either through an explicit LoadMapIfRequired call or
 * on the first read of Id. A content-load failure while reading Id is logged rather than thrown,
 * and the name-based id stays in place.
 */
using System;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;

namespace FinalDays.Common.Models.Missions
{
    public class LastStandMissionDetail : MissionDetail
    {
        public override GameModeType ModeType
        {
            get { return GameModeType.LastStand; }
        }

        public string Map { get; protected set; }
        public AchievementType? SurvivorAchievement { get; private set; }

        protected LastStandMissionDetail(string name)
            : base(name)
        {
        }

        /// <summary>
        /// The constructor is protected, so this factory builds the built-in missions; size only
        /// feeds the description text, e.g. "Small" gives "Map Size: Small".
        /// </summary>
        public static LastStandMissionDetail Create(string name, string map,
            string size = "Small", AchievementType? survivorAchievement = null, string lockedMessage = null)
        {
            return new LastStandMissionDetail(name)
            {
                Map = map,
                Description = "Map Size: " + size,
                SurvivorAchievement = survivorAchievement,
                LockedMessage = lockedMessage,
            };
        }
    }

    public class LastStandCustomMissionDetail : LastStandMissionDetail
    {
        public override GameModeType ModeType
        {
            get { return GameModeType.LastStand; }
        }

        public MapDetail MapDetail { get; private set; }

        /// <summary>
        /// The display name gets a "(CM) " prefix, while Map keeps the raw name that is later
        /// passed to MapDetail.FromFile.
        /// </summary>
        public LastStandCustomMissionDetail(string name)
            : base("(CM) " + name)
        {
            // Provisional id built from the name with spaces removed, e.g. "My Map" gives
            // "LS-CM-MyMap"; DisplayId keeps this value even after Id is replaced by the
            // hash-based one.
            var id = "LS-CM-" + name.Replace(" ", "");
            Id = id;
            DisplayId = id;
            Description = "Custom map";
            Map = name;
        }

        /// <summary>
        /// Reading Id triggers the map load, so callers see the hash-based id once the file loads.
        /// If FromFile throws ContentLoadException, MapDetail stays null, the name-based id is
        /// returned and the next read tries again; other exception types are not caught here.
        /// </summary>
        public override string Id
        {
            get
            {
                if (MapDetail == null)
                {
                    try
                    {
                        LoadMapIfRequired();
                    }
                    catch (Microsoft.Xna.Framework.Content.ContentLoadException exc)
                    {
                        Logger.Instance.Error(
                            "Error loading custom map '" + Map + "'! Details:\r\n" +
                            Logger.FormatExceptionForLog(exc));
                    }
                }

                return base.Id;
            }
        }

        /// <summary>
        /// Loads at most once; after a successful load Id becomes "LS-CM-" followed by the Base64
        /// text of MapDetail.ComputeHash().
        /// </summary>
        public void LoadMapIfRequired()
        {
            if (MapDetail != null)
            {
                return;
            }
            MapDetail = MapDetail.FromFile(Map, false);
            // Get ID from file's hash
            Id = "LS-CM-" + Convert.ToBase64String(MapDetail.ComputeHash());
        }
    }
}
