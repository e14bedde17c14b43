/*
 * Lists game servers reported by a ServerFinder as rows of a browser menu and lets the player join
 * one, type an address by hand, or host a new game. The constructor subscribes to the finder's
 * discovery event. LoadContent sends the first query, and Update polls the finder every frame.
 * Each discovery adds or re-enables a row, and GetBrowserColumns turns the visible rows into table
 * columns. Choosing a row checks its protocol version and demo flag before a loading screen starts
 * gameplay with the server's address and port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Services.Network;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Client.Services.Table;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Perks;
using FinalDays.Common.Services.NetMessages;
using FinalDays.Common.Services.ProgressRepository;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// Provides a screen to select an external server to join.
    /// </summary>
    internal abstract class BrowseServersScreen : BrowserMenuScreen
    {
        /// <summary>
        /// Shared with subclasses; it is polled in Update and queried through the overridable
        /// QueryForServers.
        /// </summary>
        protected readonly ServerFinder ServerFinder;

        /// <summary>
        /// Text shown in place of the table while no rows are visible; Update rewrites it with the
        /// animated dots.
        /// </summary>
        protected string BrowserMessage;

        protected const string FindingGamesMessage = "FINDING GAMES";
        /// <summary>
        /// Set in the constructor; while it stays true, Update animates BrowserMessage on every
        /// frame.
        /// </summary>
        protected bool IsFindingGames;
        protected int AnimationCounter;

        protected BrowseServersScreen(string title, ServerFinder serverFinder)
            : base(title)
        {
            ServerFinder = serverFinder;
            // Discoveries arrive through this event, which Update triggers indirectly by polling
            // the finder.
            ServerFinder.DiscoveryReceived += OnDiscoveryReceived;

            BrowserMessage = FindingGamesMessage;
            IsFindingGames = true;

            // Create menu entries.
            var manualConnectMenuEntry = new MenuEntry("Manual Connect...");
            var startNewGameMenuEntry = new MenuEntry("Host New Game");
            var menuEntryBack = new MenuEntry("Back");

            // Hook up menu event handlers.
            manualConnectMenuEntry.Selected += ManualConnectMenuEntrySelected;
            startNewGameMenuEntry.Selected += StartNewGameMenuEntrySelected;
            menuEntryBack.Selected += OnCancel;

            // Add entries to the menu.
            AddMenuEntry(manualConnectMenuEntry);
            AddMenuEntry(startNewGameMenuEntry);
            AddMenuEntry(menuEntryBack);
        }

        private void ManualConnectMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // The prompt is pre-filled with the last saved custom address, and AddressValidation
            // must accept the text before ValueSpecified fires.
            var prompter = new InputPrompter(this)
            {
                Description = "Specify the address to connect to:",
                MaxLength = 50,
                ExistingValue = GameOptions.CustomServerAddress,
                Validation = AddressValidation
            };

            prompter.ValueSpecified += CustomServerAddressSpecified;
            prompter.ShowPrompt(e.PlayerIndex);
        }

        private void CustomServerAddressSpecified(object sender, ValueSpecifiedEventArgs e)
        {
            // The trimmed text is saved to GameOptions before joining, so the prompt shows it
            // again next time.
            string customServerAddress = e.Value.Trim();
            GameOptions.CustomServerAddress = customServerAddress;
            GameOptions.Save();

            // The host or host:port string is passed whole; CreateJoinOptions does the splitting,
            // and AddressValidation has already checked the format.
            var gameStartOptions = GameStartOptions.CreateJoinOptions(customServerAddress);
            LoadingScreen.Load(ScreenManager, false, e.PlayerIndex, new GameplayScreen(gameStartOptions));
        }

        /// <summary>
        /// Accepts "host" or "host:port" and rejects anything else with a message box. For example,
        /// "a:b:c" splits into three parts and is rejected. "srv:abc" fails to parse, which leaves
        /// port at 0, so it gets the port error. "srv:7777" passes.
        /// </summary>
        private bool AddressValidation(string address, Action onInvalidMessageClosedAction)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                ShowMessage("Specify an address.", onInvalidMessageClosedAction);
                return false;
            }

            string[] splitAddress = address.Split(':');
            if (splitAddress.Length > 2)
            {
                ShowMessage("Invalid address format.\nMust be in the form \"[host]\" or \"[host]:[port]\".", 
                    onInvalidMessageClosedAction);

                return false;
            }

            if (splitAddress.Length == 2)
            {
                int port;
                // When parsing fails, port is left at 0, so the range check below also catches
                // text that isn't a number.
                int.TryParse(splitAddress[1].Trim(), out port);

                if (port < 1 || port > 65535)
                {
                    ShowMessage("Invalid port.\nMust be in the range 1-65535.", onInvalidMessageClosedAction);
                    return false;
                }
            }

            return true;
        }

        private void ShowMessage(string text, Action onClosedAction = null)
        {
            var messageBox = MessageBoxScreen.CreateOk(text);
            // The callback is optional; when given, it runs once the player dismisses the box.
            if (onClosedAction != null)
            {
                messageBox.Closed += (sender, args) => onClosedAction();
            }

            ScreenManager.AddScreen(messageBox, null);
        }

        private void ShowConfirmMessage(string text, Action onConfirmAction)
        {
            var messageBox = MessageBoxScreen.CreateOkCancel(text);
            // The action runs only when the box is accepted; cancelling just closes it.
            messageBox.Accepted += (sender, args) => onConfirmAction();

            ScreenManager.AddScreen(messageBox, null);
        }

        private void StartNewGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            var options = new HostGameScreen();
            ScreenManager.AddScreen(options, e.PlayerIndex);
            // The host screen replaces this one instead of stacking on top of it.
            ExitScreen();
        }

        public override void LoadContent()
        {
            AlignEntriesToBottom();

            base.LoadContent();

            // The first discovery query is sent only after the base content is loaded.
            QueryForServers();
        }

        /// <summary>
        /// Virtual so that subclasses can change how or where servers are queried.
        /// </summary>
        protected virtual void QueryForServers()
        {
            ServerFinder.QueryForServers();
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            ServerFinder.Update();

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // The dots are 8 characters long, and they shift one place to the right every 6
            // updates, so a full cycle takes 48 updates. At counter 0, moveBy is 8, which gives
            // "...     ". At counter 6, moveBy is 7, and Substring(7) + Substring(0,7) gives " ...
            // ".
            if (IsFindingGames)
            {
                const string dots = "...     ";

                ++AnimationCounter;
                AnimationCounter %= dots.Length * 6;

                int moveBy = dots.Length - AnimationCounter / 6;
                string text = dots.Substring(moveBy) + dots.Substring(0,  moveBy);
                BrowserMessage = FindingGamesMessage + text;
            }
        }

        private void OnDiscoveryReceived(object sender, ServerDetail serverDetail)
        {
            // A server that is already listed is matched by its Tag and re-enabled rather than
            // added again.
            var existing = MenuEntries.FirstOrDefault((MenuEntry me) => me.Tag == serverDetail);
            if (existing != null)
            {
                existing.Enabled = true;
                return;
            }

            var entry = AddBrowserMenuEntry(serverDetail);
            entry.Selected += ServerSelected;
        }

        protected override bool IsBrowserMenuEntryActive(VirtualMenuEntry menuEntry)
        {
            // Only entries tagged with a ServerDetail whose HasDiscovered is true count as active;
            // any other tag gives false.
            return (menuEntry.Tag as ServerDetail)?.HasDiscovered ?? false;
        }

        private void ServerSelected(object sender, PlayerIndexEventArgs e)
        {
            // Entries without a ServerDetail tag are ignored.
            var serverDetail = (sender as MenuEntry)?.Tag as ServerDetail;
            if (serverDetail == null)
            {
                return;
            }

            // Check version.
            if (serverDetail.ProtocolVersion != MessageVersion.Current)
            {
                string serverVersion;
                string myVersion;

                if (serverDetail.Version != null)
                {
                    serverVersion = "v" + serverDetail.Version.ToMyFormat();
                    myVersion = "v" + BuildHelper.GetVersion().ToMyFormat();
                }
                else
                {
                    serverVersion = $"v{serverDetail.ProtocolVersion} network";
                    myVersion = $"v{MessageVersion.Current} network";
                }

                string messageText = $"The version of this server ({serverVersion}) is not compatible with your version of Final Days ({myVersion})!";

                if (serverDetail.ProtocolVersion > MessageVersion.Current)
                {
                    messageText += "\n\nTo play on this server, you'll need to update Final Days.";
                }
                else if (serverDetail.ProtocolVersion < MessageVersion.Current)
                {
                    messageText += "\n\nTo play on this server, you'll need to downgrade Final Days (or get the server host to update).";
                }

                ShowMessage(messageText);
                return;
            }

            // Demo servers need an extra OK from the player; cancelling stays on this screen.
            if (serverDetail.IsDemo)
            {
                ShowConfirmMessage("This server is running the demo version of Final Days.\n\n"
                    + "You can still join, but features are limited in the demo version.",
                    () => JoinServer(serverDetail, e.PlayerIndex));
            }
            else
            {
                JoinServer(serverDetail, e.PlayerIndex);
            }
        }

        private void JoinServer(ServerDetail serverDetail, PlayerIndex playerIndex)
        {
            // Joining from the browser always uses PerkType.Normal instead of going through class
            // selection.
            var gameStartOptions = new GameStartOptions
            {
                ServerAddress = serverDetail.HostAddress,
                ServerPort = serverDetail.Port,
                PerkType = PerkType.Normal,
            };

            LoadingScreen.Load(ScreenManager, false, playerIndex, new GameplayScreen(gameStartOptions));
        }

        protected override TextColumnView[] GetBrowserColumns(List<VirtualMenuEntry> visibleEntries)
        {
            Color footerColor = Color.SlateGray;

            // With no rows visible, the table shrinks to a single column that shows the animated
            // status message.
            if (visibleEntries.IsEmpty())
            {
                return new[]
                {
                    new TextColumnView(BrowserMessage, ColumnAlignment.Left, footerColor)
                };
            }

            var nameView = new TextColumnView("NAME", ColumnAlignment.Left, footerColor);
            var pingView = new TextColumnView("PING", ColumnAlignment.Right, footerColor);
            var playersView = new TextColumnView("PLAYERS", ColumnAlignment.Left, footerColor);
            var missionView = new TextColumnView("MODE / MAP", ColumnAlignment.Left, footerColor);
            var difficultyView = new TextColumnView("DIFFICULTY", ColumnAlignment.Left, footerColor);
            var stageView = new TextColumnView("STAGE", ColumnAlignment.Left, footerColor);
            // This header is created without footerColor, unlike the other headers.
            var versionView = new TextColumnView("VERSION", ColumnAlignment.Left);

            Color normalColor = MenuConstants.InactiveEntryColor;
            Color highlightColor = MenuConstants.HighlightColor;
            Color disabledColor = MenuConstants.DisabledEntryColor;
            Color incompatibleColor = Color.Red;

            foreach (var entry in visibleEntries)
            {
                // The cast assumes every visible entry was added by OnDiscoveryReceived and
                // carries a ServerDetail tag.
                var serverDetail = (ServerDetail)entry.Tag;

                Color color;
                // Incompatible servers use the disabled color, or red while selected; compatible
                // servers use the normal menu colors.
                if (!serverDetail.IsCompatible)
                {
                    color = entry.IsSelected ? incompatibleColor : disabledColor;
                }
                else
                {
                    color = entry.IsSelected ? highlightColor : normalColor;
                }

                nameView.AddLine(serverDetail.Name, color);

                Color pingColor = GetPingColor(serverDetail.Ping);
                if (!entry.IsSelected)
                {
                    // Ping keeps its bright color only on the selected row; other rows get a 0.7
                    // shade.
                    pingColor = pingColor.GetShade(0.7f);
                }
                pingView.AddLine(serverDetail.Ping + "ms", pingColor);

                playersView.AddLine(serverDetail.ConnectedPlayers + " / " + serverDetail.MaxPlayers, color);

                missionView.AddLine(serverDetail.MissionName.ToUpper(), color);
                difficultyView.AddLine(serverDetail.DifficultyName.ToUpper(), color);
                stageView.AddLine(serverDetail.StageName.ToUpper(), color);
                versionView.AddLine(serverDetail.VersionString, color);
            }

            // The return order sets the on-screen column order, which differs from the order the
            // views were created in.
            return new[]
            {
                nameView, missionView, difficultyView, stageView, playersView, pingView, versionView
            };
        }

        private static readonly Color GoodPingColor = new Color(0, 192, 0);

        /// <summary>
        /// Picks the ping color by threshold: under 80 ms is green, under 160 ms is orange, and
        /// anything else is red. For example, 100 ms is orange.
        /// </summary>
        private static Color GetPingColor(int ping)
        {
            if (ping < 80)
            {
                return GoodPingColor;
            }

            if (ping < 160)
            {
                return Color.Orange;
            }

            return Color.Red;
        }
    }
}
