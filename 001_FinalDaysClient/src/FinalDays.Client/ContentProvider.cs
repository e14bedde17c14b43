namespace FinalDays.Client
{
    using System;
    using System.Collections.Generic;
    using FontStyle = System.Drawing.FontStyle;
    using System.Reflection;
    using Common.Definitions;
    using Common.Services.FileAuthentication;
    using Extensions.XnaFramework;
    using Graphics;
    using Graphics.BMFont;
    using Graphics.DynamicFont;
    using Graphics.DynamicFont.Import;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Media;
    using Server.Services.Server;
    using Services.Audio;
    using Debug = Common.Helpers.Debug;

    /// <summary>
    ///     Manages the loading, storage and retrieval of game assets.
    /// </summary>
    internal static class ContentProvider
    {
        /// <summary>
        ///     Add new dynamic fonts to this collection when adding to ResourcePack.exe, and it will be automatically added
        ///     to this game's initialisation.
        /// </summary>
        public static List<DynamicFont> DynamicFonts { get; } = new List<DynamicFont>();

        /// <summary>
        ///     The blank single pixel texture.
        /// </summary>
        public static Texture2D BlankTexture;

        /// <summary>
        ///     Effect to be shown when the player is on near-death.
        /// </summary>
        public static Texture2D NearDeathTexture;

        /// <summary>
        ///     The sharp shadow texture.
        /// </summary>
        public static Texture2D SharpShadow;

        /// <summary>
        ///     The help image used for a controller.
        /// </summary>
        public static Texture2D ControllerHelpImage;

        /// <summary>
        ///     The fov half texture.
        /// </summary>
        public static Texture2D FovHalfTexture;

        /// <summary>
        ///     The fov quarter texture.
        /// </summary>
        public static Texture2D FovQuarterTexture;

        /// <summary>
        ///     The gradient texture.
        /// </summary>
        public static Texture2D GradientTexture;

        /// <summary>
        ///     The menu mask texture used to draw the menu background gradient
        /// </summary>
        public static Texture2D MenuMaskTexture;

        /// <summary>
        ///     The fog texture
        /// </summary>
        public static Texture2D FogTexture;

        /// <summary>
        ///     Different game sprites are stored in here.
        /// </summary>
        public static SpriteSheet SpriteSheet;

        /// <summary>
        ///     Game tiles for the terrain layer are stored in here.
        /// </summary>
        public static TileSheet TerrainSheet;

        /// <summary>
        ///     Game tiles for the upper layer are stored in here.
        /// </summary>
        public static TileSheet UpperLayerSheet;

        /// <summary>
        ///     The shadow sprite frame.
        /// </summary>
        public static SpriteFrame ShadowSprite;

        /// <summary>
        ///     The debug font that's 40 pixels tall.
        /// </summary>
        public static SpriteFont DebugFont;

        /// <summary>
        ///     The small size font (13px in height).
        /// </summary>
        public static SpriteFont SmallFont
        {
            get { return SmallDynamicFont.SpriteFont; }
        }

        /// <summary>
        ///     The dynamic small size font (13px in height).
        /// </summary>
        public static DynamicFont SmallDynamicFont;

        /// <summary>
        ///     The small size font with outline (13px in height).
        /// </summary>
        public static SpriteFont SmallFontWithOutline
        {
            get
            {
                return SmallDynamicFontWithOutline.SpriteFont;
            }
        }

        public static DynamicFont SmallDynamicFontWithOutline;

        /// <summary>
        ///     The medium size font (15px in height).
        /// </summary>
        public static SpriteFont MediumFont
        {
            get
            {
                return MediumDynamicFont.SpriteFont;
            }
        }

        /// <summary>
        ///     The height of the medium font.
        /// </summary>
        public static int MediumFontHeight { get; private set; }

        /// <summary>
        ///     The dynamic medium size font (15px in height).
        /// </summary>
        public static DynamicFont MediumDynamicFont;

        /// <summary>
        ///     The large size font (24px in height).
        /// </summary>
        public static SpriteFont LargeFont
        {
            get
            {
                return LargeDynamicFont.SpriteFont;
            }
        }

        /// <summary>
        ///     The dynamic large size font (24px in height).
        /// </summary>
        public static DynamicFont LargeDynamicFont;

        /// <summary>
        ///     The medium title font used in menus.
        /// </summary>
        public static SpriteFont MediumTitleFont;

        /// <summary>
        ///     The large title font used in menus.
        /// </summary>
        public static SpriteFont LargeTitleFont;

        /// <summary>
        ///     The gunshot sound played when firing calibur, and shotgun guns.
        /// </summary>
        public static SoundEffect GunshotSound;

        /// <summary>
        ///     The splat sound played when a zombie is killed.
        /// </summary>
        public static SoundEffect SplatSound;

        /// <summary>
        ///     The zombie snarl sound played when a zombie is in attack state.
        /// </summary>
        public static SoundEffect ZombieSnarlSound;

        /// <summary>
        ///     The male grunt sound played when a character gets hurt.
        /// </summary>
        public static SoundEffect MaleGruntSound;

        /// <summary>
        ///     The zombie idle noise (groan).
        /// </summary>
        public static SoundEffect ZombieIdleSound;

        /// <summary>
        ///     The pistol reload sound.
        /// </summary>
        public static SoundEffect PistolReloadSound;

        /// <summary>
        ///     The pistol reload2 sound.
        /// </summary>
        public static SoundEffect PistolReload2Sound;

        /// <summary>
        ///     The pistol reload3 sound.
        /// </summary>
        public static SoundEffect PistolReload3Sound;

        /// <summary>
        ///     The box hit sound.
        /// </summary>
        public static SoundEffect BoxHitSound;

        /// <summary>
        ///     The sound played when a box is smashed.
        /// </summary>
        public static SoundEffect BoxSmashSound;

        /// <summary>
        ///     The sound played upon firing a sleight punch.
        /// </summary>
        public static SoundEffect PunchSound;

        /// <summary>
        ///     The boss idle sound.
        /// </summary>
        public static SoundEffect BossIdleSound;

        /// <summary>
        ///     The boss snarl sound.
        /// </summary>
        public static SoundEffect BossSnarlSound;

        /// <summary>
        ///     The teleport sound (darter boss).
        /// </summary>
        public static SoundEffect TeleportSound;

        /// <summary>
        ///     The gun cock sound played when the player's gun has finished reloading.
        /// </summary>
        public static SoundEffect GunCockSound;

        /// <summary>
        ///     The big gunshot sound ei. sniper rifle sound.
        /// </summary>
        public static SoundEffect BigGunshotSound;

        /// <summary>
        ///     The rip sound played when a zombie attacks by slapping the player.
        /// </summary>
        public static SoundEffect RipSound;

        /// <summary>
        ///     The sound used when interacting with a door.
        /// </summary>
        public static SoundEffect DoorInteractSound;

        /// <summary>
        ///     The door open sound.
        /// </summary>
        public static SoundEffect DoorOpenSound;

        /// <summary>
        ///     The door close sound.
        /// </summary>
        public static SoundEffect DoorCloseSound;

        /// <summary>
        ///     The metal hit sound.
        /// </summary>
        public static SoundEffect MetalHitSound;

        /// <summary>
        ///     The metal smash sound.
        /// </summary>
        public static SoundEffect MetalSmashSound;

        /// <summary>
        ///     The wall hit sound played when a bullet hits a wall.
        /// </summary>
        public static SoundEffect WallHitSound;

        /// <summary>
        ///     The explosion sound (grenades).
        /// </summary>
        public static SoundEffect ExplosionSound;

        /// <summary>
        ///     Played when the player picks up an armour item.
        /// </summary>
        public static SoundEffect ArmourPickupSound;

        /// <summary>
        ///     Played when the player picks up a health item.
        /// </summary>
        public static SoundEffect HealthPickupSound;

        /// <summary>
        ///     The alarm sound played when a player deals damage to a barrel.
        /// </summary>
        public static SoundEffect AlarmSound;

        /// <summary>
        ///     The grenade launch sound.
        /// </summary>
        public static SoundEffect GrenadeLaunchSound;

        /// <summary>
        ///     The grenade boom sound.
        /// </summary>
        public static SoundEffect BoomShotSound;

        /// <summary>
        ///     The hot shot impact sound played when the predator does damage to a prop (eg. barrel).
        /// </summary>
        public static SoundEffect HotShotImpactSound;

        /// <summary>
        ///     The pipe smash sound played when a zombie breaks a pipe.
        /// </summary>
        public static SoundEffect PipeSmashSound;

        /// <summary>
        ///     The whoosh sound played when a sleight swings.
        /// </summary>
        public static SoundEffect WhooshToHitSound;

        /// <summary>
        ///     The menu hover sound.
        /// </summary>
        public static SoundEffect MenuHoverSound;

        /// <summary>
        ///     The menu select sound.
        /// </summary>
        public static SoundEffect MenuSelectSound;

        /// <summary>
        ///     The rifle shot sound.
        /// </summary>
        public static SoundEffect RifleShotSound;

        /// <summary>
        ///     The big wall hit sound played when a bullet hits a wall.
        /// </summary>
        public static SoundEffect BigWallHitSound;

        /// <summary>
        ///     The wall smash sound.
        /// </summary>
        public static SoundEffect WallSmashSound;

        /// <summary>
        ///     The hit sound played when a door is attacked.
        /// </summary>
        public static SoundEffect BigDoorHitSound;

        /// <summary>
        ///     The iron hit sound played when a sleight hits a barrier.
        /// </summary>
        public static SoundEffect IronHitSound;

        /// <summary>
        ///     The rapid fire shot sound.
        /// </summary>
        public static SoundEffect RapidFireShotSound;

        /// <summary>
        ///     The spread shot sound effect.
        /// </summary>
        public static SoundEffect SpreadShotSound;

        /// <summary>
        ///     The hot shot sound.
        /// </summary>
        public static SoundEffect HotShotSound;

        /// <summary>
        ///     A sound bank that contains sound effect types mapped to sound effects (back to front).
        /// </summary>
        public static readonly Dictionary<SoundEffectType, SoundEffect> SoundBank = new Dictionary<SoundEffectType, SoundEffect>();

        /// <summary>
        ///     The title menu song track.
        /// </summary>
        public static Song TitleTrack;

        /// <summary>
        ///     The track played when the player is in training mode.
        /// </summary>
        public static Song TrainingTrack;

        /// <summary>
        /// The sound track (shuffled collection of game songs).
        /// </summary>
        public static SongPlaylist SoundTrack;

        /// <summary>
        ///     The blur effect used for the note dialog (pause dialog).
        /// </summary>
        public static Effect BlurEffect;

        /// <summary>
        ///     The light effect used for lighting (torch, player).
        /// </summary>
        public static Effect LightEffect;

        /// <summary>
        ///     The scale effect used for scaling sprites in the context of camera.
        /// </summary>
        public static Effect ScaleEffect;

        /// <summary>
        ///     The gradient mask effect.
        /// </summary>
        public static Effect GradientMaskEffect;

        /// <summary>
        ///     The fov effect, used for drawing field-of-view in top down camera mode.
        /// </summary>
        public static Effect FovEffect;

        /// <summary>
        ///     The gamma correct effect for nearly all the particles.
        /// </summary>
        public static Effect GammaCorrectEffect; 

        /// <summary>
        ///     The duration of the Whoosh to hit sound effect.
        /// </summary>
        public const float WhooshToHitDuration = 0.75f;

        /// <summary>
        ///     Loads critical content, that's needed for the loading screen.
        /// </summary>
        /// <param name="contentManager">Content manager.</param>
        /// <param name="graphicsDevice">Graphics device.</param>
        public static void LoadCriticalContent(ContentManager contentManager, GraphicsDevice graphicsDevice)
        {
            Debug.StartStopwatch();

            DebugFont = BMFontLoader.LoadBMFont(contentManager, "Fonts\\DebugFont", 0.0f, '?');

            MediumDynamicFont = CreateDynamicFont(graphicsDevice,
                new FontImportOptions("Bitter", "Bitter-Bold", 12, 15, FontStyle.Bold)
                {
                    DefaultRightSideBearing = 1
                },
                contentManager.ReadRawSpriteFont("Fonts\\Normal_Medium"));
            MediumFontHeight = (int)MediumFont.MeasureString("H").Y;

            ScaleEffect = contentManager.Load<Effect>("Effects\\Scale");
            GammaCorrectEffect = contentManager.Load<Effect>("Effects\\GammaCorrect");

            Debug.DumpStopwatch("Load critical content");
        }

        /// <summary>
        /// Loads all the content.
        /// </summary>
        /// <param name="contentManager">Content manager.</param>
        /// <param name="graphicsDevice">Graphics device.</param>
        public static void LoadContent(ContentManager contentManager, GraphicsDevice graphicsDevice)
        {
            Debug.StartStopwatch();

            FileAuthenticator.LoadSignatures(Assembly.GetAssembly(typeof(GameServer)));

            BlankTexture = contentManager.LoadRaw<Texture2D>("Textures\\blank");
            NearDeathTexture = contentManager.LoadRaw<Texture2D>("Textures\\near_death_effect");
            SharpShadow = contentManager.LoadRaw<Texture2D>("Textures\\sharpShadow");
            ControllerHelpImage = contentManager.LoadRaw<Texture2D>("Graphics\\XboxController");
            FovHalfTexture = contentManager.LoadRaw<Texture2D>("Textures\\fov_half");
            FovQuarterTexture = contentManager.LoadRaw<Texture2D>("Textures\\fov_quarter");
            GradientTexture = contentManager.LoadRaw<Texture2D>("Graphics\\gradient");
            MenuMaskTexture = contentManager.LoadRaw<Texture2D>("Graphics\\menu_mask");
            FogTexture = contentManager.LoadRaw<Texture2D>("Textures\\fog");

            SpriteSheet = SpriteSheetLoader.LoadSpriteSheet(contentManager, "Sprites\\spritesheet");
            AddPixelToSpriteSheet();

            TerrainSheet = contentManager.LoadTileSheet("Tiles\\terrainSheet", 32);
            TerrainSheet.Replace(15, 0);
            TerrainSheet.Replace(255, 0);

            UpperLayerSheet = contentManager.LoadTileSheet("Tiles\\upperLayer", 32);
            UpperLayerSheet.Replace(255, 0);

            ShadowSprite = SpriteSheet["Misc/shadow"];

            SmallDynamicFont = CreateDynamicFont(graphicsDevice,
                new FontImportOptions("Source Sans Pro Semibold", "SourceSansPro-Semibold", 10.5f, 13, FontStyle.Regular),
                BMFontLoader.ReadRawBMFont(contentManager, "Fonts\\SmallFont", 0.0f, '?'));
            SmallDynamicFontWithOutline = CreateDynamicFont(graphicsDevice,
                new FontImportOptions("Source Sans Pro Semibold", "SourceSansPro-Semibold", 10.5f, 13, FontStyle.Regular)
                {
                    HasOutline = true,
                },
                BMFontLoader.ReadRawBMFont(contentManager, "Fonts\\SmallFontWithOutline", 0.0f, '?'));
            LargeDynamicFont = CreateDynamicFont(graphicsDevice,
                new FontImportOptions("Bitter", "Bitter-Bold", 19, 24, FontStyle.Bold), 
                contentManager.ReadRawSpriteFont("Fonts\\Normal_Large"));

            MediumTitleFont = contentManager.Load<SpriteFont>("Fonts\\Title_Medium");
            LargeTitleFont = contentManager.Load<SpriteFont>("Fonts\\Title_Large");

            GunshotSound = contentManager.LoadRaw<SoundEffect>("Sounds\\pistol_shot");
            SplatSound = contentManager.LoadRaw<SoundEffect>("Sounds\\splat");
            ZombieSnarlSound = contentManager.LoadRaw<SoundEffect>("Sounds\\zombie_snarl");
            MaleGruntSound = contentManager.LoadRaw<SoundEffect>("Sounds\\male_pain");
            ZombieIdleSound = contentManager.LoadRaw<SoundEffect>("Sounds\\zombie_idle");
            PistolReloadSound = contentManager.LoadRaw<SoundEffect>("Sounds\\pistol_reload");
            PistolReload2Sound = contentManager.LoadRaw<SoundEffect>("Sounds\\pistol_reload-2");
            PistolReload3Sound = contentManager.LoadRaw<SoundEffect>("Sounds\\pistol_reload-3");
            BoxHitSound = contentManager.LoadRaw<SoundEffect>("Sounds\\box_hit");
            BoxSmashSound = contentManager.LoadRaw<SoundEffect>("Sounds\\box_smash");
            PunchSound = contentManager.LoadRaw<SoundEffect>("Sounds\\punch");
            BossIdleSound = contentManager.LoadRaw<SoundEffect>("Sounds\\boss_idle");
            BossSnarlSound = contentManager.LoadRaw<SoundEffect>("Sounds\\boss_snarl");
            TeleportSound = contentManager.LoadRaw<SoundEffect>("Sounds\\teleport");
            GunCockSound = contentManager.LoadRaw<SoundEffect>("Sounds\\gun_cock");
            BigGunshotSound = contentManager.LoadRaw<SoundEffect>("Sounds\\big_gunshot");
            RipSound = contentManager.LoadRaw<SoundEffect>("Sounds\\rip");
            DoorInteractSound = contentManager.LoadRaw<SoundEffect>("Sounds\\door_interact");
            DoorOpenSound = contentManager.LoadRaw<SoundEffect>("Sounds\\door_open");
            DoorCloseSound = contentManager.LoadRaw<SoundEffect>("Sounds\\door_close");
            MetalHitSound = contentManager.LoadRaw<SoundEffect>("Sounds\\metal_hit");
            MetalSmashSound = contentManager.LoadRaw<SoundEffect>("Sounds\\metal_smash");
            WallHitSound = contentManager.LoadRaw<SoundEffect>("Sounds\\wall_hit");
            ExplosionSound = contentManager.LoadRaw<SoundEffect>("Sounds\\explosion");
            ArmourPickupSound = contentManager.LoadRaw<SoundEffect>("Sounds\\armour_pickup");
            HealthPickupSound = contentManager.LoadRaw<SoundEffect>("Sounds\\health_pickup");
            AlarmSound = contentManager.LoadRaw<SoundEffect>("Sounds\\alarm");
            GrenadeLaunchSound = contentManager.LoadRaw<SoundEffect>("Sounds\\grenade_launch");
            BoomShotSound = contentManager.LoadRaw<SoundEffect>("Sounds\\boom_shot");
            HotShotImpactSound = contentManager.LoadRaw<SoundEffect>("Sounds\\hot_shot_impact");
            PipeSmashSound = contentManager.LoadRaw<SoundEffect>("Sounds\\pipe_smash");
            WhooshToHitSound = contentManager.LoadRaw<SoundEffect>("Sounds\\whoosh_to_hit");
            MenuHoverSound = contentManager.LoadRaw<SoundEffect>("Sounds\\menu_hover");
            MenuSelectSound = contentManager.LoadRaw<SoundEffect>("Sounds\\menu_select");
            RifleShotSound = contentManager.LoadRaw<SoundEffect>("Sounds\\rifle_shot");
            BigWallHitSound = contentManager.LoadRaw<SoundEffect>("Sounds\\wall_hit_big");
            WallSmashSound = contentManager.LoadRaw<SoundEffect>("Sounds\\wall_smash");
            BigDoorHitSound = contentManager.LoadRaw<SoundEffect>("Sounds\\door_hit_big");
            IronHitSound = contentManager.LoadRaw<SoundEffect>("Sounds\\iron_hit");
            RapidFireShotSound = contentManager.LoadRaw<SoundEffect>("Sounds\\rapid_fire_shot");
            SpreadShotSound = contentManager.LoadRaw<SoundEffect>("Sounds\\spread_shot");
            HotShotSound = contentManager.LoadRaw<SoundEffect>("Sounds\\hot_shot");

            LoadIntoSoundBank(SoundEffectType.WalkerIdle1, "Mutants\\walker_idle_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.WalkerIdle2, "Mutants\\walker_idle_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.WalkerSnarl1, "Mutants\\walker_snarl_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.WalkerSnarl2, "Mutants\\walker_snarl_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.DarterIdle1, "Mutants\\darter_idle_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.DarterIdle2, "Mutants\\darter_idle_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.DarterSnarl1, "Mutants\\darter_snarl_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.DarterSnarl2, "Mutants\\darter_snarl_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.StalkerIdle1, "Mutants\\stalker_idle_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.StalkerIdle2, "Mutants\\stalker_idle_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.StalkerSnarl1, "Mutants\\stalker_snarl_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.StalkerSnarl2, "Mutants\\stalker_snarl_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.BloatIdle1, "Mutants\\bloat_idle_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.BloatIdle2, "Mutants\\bloat_idle_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.BloatSnarl1, "Mutants\\bloat_snarl_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.BloatSnarl2, "Mutants\\bloat_snarl_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.WalkerBossIdle1, "Mutants\\walker_boss_idle_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.WalkerBossIdle2, "Mutants\\walker_boss_idle_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.WalkerBossSnarl1, "Mutants\\walker_boss_snarl_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.WalkerBossSnarl2, "Mutants\\walker_boss_snarl_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.DarterBossIdle1, "Mutants\\darter_boss_idle_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.DarterBossIdle2, "Mutants\\darter_boss_idle_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.DarterBossSnarl1, "Mutants\\darter_boss_snarl_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.DarterBossSnarl2, "Mutants\\darter_boss_snarl_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.StalkerBossIdle1, "Mutants\\stalker_boss_idle_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.StalkerBossIdle2, "Mutants\\stalker_boss_idle_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.StalkerBossSnarl1, "Mutants\\stalker_boss_snarl_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.StalkerBossSnarl2, "Mutants\\stalker_boss_snarl_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.BloatBossIdle1, "Mutants\\bloat_boss_idle_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.BloatBossIdle2, "Mutants\\bloat_boss_idle_2", contentManager);
            LoadIntoSoundBank(SoundEffectType.BloatBossSnarl1, "Mutants\\bloat_boss_snarl_1", contentManager);
            LoadIntoSoundBank(SoundEffectType.BloatBossSnarl2, "Mutants\\bloat_boss_snarl_2", contentManager);

            TitleTrack = SongManager.Instance.Load(contentManager, "Music\\title");
            TrainingTrack = SongManager.Instance.Load(contentManager, "Music\\training");

            SoundTrack = new SongPlaylist(SongManager.Instance.Load(contentManager, "Music\\Merciless Assault"),
                                           SongManager.Instance.Load(contentManager, "Music\\Flesh Waves"),
                                           SongManager.Instance.Load(contentManager, "Music\\Bloatonium"),
                                           SongManager.Instance.Load(contentManager, "Music\\Heavy Duty"),
                                           SongManager.Instance.Load(contentManager, "Music\\Mutant Modus"),
                                           SongManager.Instance.Load(contentManager, "Music\\Putrification"),
                                           SongManager.Instance.Load(contentManager, "Music\\Rektifier!"),
                                           SongManager.Instance.Load(contentManager, "Music\\Unscathed"));
            SoundTrack.Shuffle();

            BlurEffect = contentManager.Load<Effect>("Effects\\Blur");
            LightEffect = contentManager.Load<Effect>("Effects\\Light");
            GradientMaskEffect = contentManager.Load<Effect>("Effects\\GradientMask");
            FovEffect = contentManager.Load<Effect>("Effects\\FovEffect");

            Debug.DumpStopwatch("Load content");
        }

        private static void AddPixelToSpriteSheet()
        {
            // Create a new pixel sprite frame here to support even sized rooms
            var pixelFrame = SpriteSheet["Misc/pixelWithBleed"];
            var newPixelFrame = new SpriteFrame(pixelFrame.Texture, 
                new Rectangle(pixelFrame.SourceRectangle.X + 1, pixelFrame.SourceRectangle.Y + 1, 1, 1), Vector2.One, new Vector2(0.5f, 0.5f));
            SpriteSheet.Add("Misc/pixel", newPixelFrame);
        }

        /// <summary>
        /// Creates a new DynamicFont + adds it to the collection of DynamicFonts to keep track of it.
        /// </summary>
        /// <param name="graphicsDevice">Graphics Device.</param>
        /// <param name="options">Font import options.</param>
        /// <param name="baseFont">Base font to import from.</param>
        /// <returns>A dynamic font.</returns>
        private static DynamicFont CreateDynamicFont(GraphicsDevice graphicsDevice, FontImportOptions options, RawSpriteFont baseFont)
        {
            var dynamicFont = new DynamicFont(graphicsDevice, options, baseFont);
            DynamicFonts.Add(dynamicFont);

            return dynamicFont;
        }

        /// <summary>
        /// Loads a sound effect asset and stores it in the sound bank.
        /// </summary>
        /// <param name="soundEffectType">The sound effect type to map with.</param>
        /// <param name="assetName">The path of the sound effect.</param>
        /// <param name="contentManager">The content manager to load the sound effect.</param>
        private static void LoadIntoSoundBank(SoundEffectType soundEffectType, string assetName, ContentManager contentManager)
        {
            var effect = contentManager.LoadRaw<SoundEffect>("Sounds\\" + assetName);
            SoundBank.Add(soundEffectType, effect);
        }
    }
}
