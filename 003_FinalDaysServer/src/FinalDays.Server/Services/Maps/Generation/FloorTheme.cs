/*
 * Seven fixed floor palettes, each pairing the tile ids allowed for room floors and for hall
 * floors with a pipe fraction. The presets are built through object initializers, which the
 * private setters allow only inside this class.
 */
namespace FinalDays.Server.Services.Maps.Generation {
    public class FloorTheme {
        /// <summary>
        /// Values such as 0.21 are fractions of one, not whole percentages.
        /// </summary>
        public static readonly FloorTheme Metal = new FloorTheme {
            RoomFloorTiles = new byte[] {
                102, 117
            },
            HallFloorTiles = new byte[] {
                17, 96
            },
            PipePercentage = 0.21f
        };

        public static readonly FloorTheme Construction = new FloorTheme {
            RoomFloorTiles = new byte[] {
                22, 23
            },
            HallFloorTiles = new byte[] {
                19, 25
            },
            PipePercentage = 0.1f
        };

        public static readonly FloorTheme Lab = new FloorTheme {
            RoomFloorTiles = new byte[] {
                21,
                24
            },
            HallFloorTiles = new byte[] {
                12
            },
            PipePercentage = 0.21f
        };

        public static readonly FloorTheme Living = new FloorTheme {
            RoomFloorTiles = new byte[] {
                5,
                6,
                18,
                32
            },
            HallFloorTiles = new byte[] {
                12
            },
            PipePercentage = 0.07f
        };

        public static readonly FloorTheme Park = new FloorTheme {
            RoomFloorTiles = new byte[] {
                5,
                6
            },
            HallFloorTiles = new byte[] {
                35
            },
            PipePercentage = 0.14f
        };

        public static readonly FloorTheme Asphalt = new FloorTheme {
            RoomFloorTiles = new byte[] {
                23,
                24
            },
            HallFloorTiles = new byte[] {
                25
            },
            PipePercentage = 0.14f
        };

        public static readonly FloorTheme Concrete = new FloorTheme {
            RoomFloorTiles = new byte[] {
                12
            },
            HallFloorTiles = new byte[] {
                24
            },
            PipePercentage = 0.27f
        };

        /// <summary>
        /// The arrays are handed out by reference, so writing to an element changes the shared
        /// static preset for every map that uses it afterwards.
        /// </summary>
        public byte[] RoomFloorTiles { get; private set; }
        public byte[] HallFloorTiles { get; private set; }
        /// <summary>
        /// The presets here range from 0.07 to 0.27.
        /// </summary>
        public float PipePercentage { get; private set; }
    }
}
