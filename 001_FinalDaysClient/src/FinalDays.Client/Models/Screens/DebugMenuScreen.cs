/*
 * Builds a debug menu of on/off toggles over GameOptions display flags, entirely in the
 * constructor. Each entry shows its flag through a lambda and flips it on any OptionChanged,
 * whatever the requested direction. The FOV fog and Mini-map entries display the negation of their
 * Hide flags, so "On" means the element is visible. A spacer and a Back entry wired to OnCancel
 * close the list.
 */
using System;

using FinalDays.Client.Services.ScreenManagement.Menus;

namespace FinalDays.Client.Models.Screens
{
    internal class DebugMenuScreen : MenuScreen
    {
        public DebugMenuScreen()
            : base("Debug Menu")
        {
            var objectDebugInfoEntry = new OptionMenuEntry(
                "Object debug info: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.ShowObjectDebugInfo));

            objectDebugInfoEntry.OptionChanged +=
                (sender, e) => { GameOptions.ShowObjectDebugInfo = !GameOptions.ShowObjectDebugInfo; };

            var objectNetworkInfoEntry = new OptionMenuEntry(
                "Object network info: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.ShowObjectNetworkInfo));

            objectNetworkInfoEntry.OptionChanged +=
                (sender, e) => { GameOptions.ShowObjectNetworkInfo = !GameOptions.ShowObjectNetworkInfo; };

            // The label shows !HideFovFog, so flipping HideFovFog from false to true changes the
            // display from On to Off.
            var fovFogEntry = new OptionMenuEntry(
                "FOV fog: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(!GameOptions.HideFovFog));
            fovFogEntry.OptionChanged +=
                (sender, e) => { GameOptions.HideFovFog = !GameOptions.HideFovFog; };

            var physicsDebugInfoEntry = new OptionMenuEntry(
                "Physics Debug View: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.ShowPhysicsDebugView));
            physicsDebugInfoEntry.OptionChanged +=
                (sender, e) => { GameOptions.ShowPhysicsDebugView = !GameOptions.ShowPhysicsDebugView; };

            var lightOccludeEntry = new OptionMenuEntry(
                "Light Occluders: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.ShowLightOccluders));
            lightOccludeEntry.OptionChanged +=
                (sender, e) => { GameOptions.ShowLightOccluders = !GameOptions.ShowLightOccluders; };

            // Like the fog entry, this one shows the inverse of HideMiniMap, so "On" means the
            // mini-map is displayed.
            var hideMinimapEntry = new OptionMenuEntry(
                "Mini-map: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(!GameOptions.HideMiniMap));
            hideMinimapEntry.OptionChanged +=
                (object sender, OptionChangedEventArgs args) => { GameOptions.HideMiniMap = !GameOptions.HideMiniMap; };

            var cancelEntry = new MenuEntry("Back", null);
            cancelEntry.Selected += this.OnCancel;

            // Entries are added in the order built here, so this sequence is the on-screen order,
            // with Back placed last after the spacer.
            this.AddMenuEntry(objectDebugInfoEntry);
            this.AddMenuEntry(objectNetworkInfoEntry);
            this.AddMenuEntry(fovFogEntry);
            this.AddMenuEntry(physicsDebugInfoEntry);
            this.AddMenuEntry(lightOccludeEntry);
            this.AddMenuEntry(hideMinimapEntry);

            this.AddMenuEntry(new SpacerMenuEntry(0.5f));
            this.AddMenuEntry(cancelEntry);
        }
    }
}
