using System.Collections.Generic;
using System.Linq;
using FinalDays.Client;
using FinalDays.Client.Models;
using FinalDays.Client.Services.ConfigRepository;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.ProgressRepository;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace FinalDays.Tests.Client
{
    public class MenuRulesTests
    {
        [Fact]
        public void NavigateFromEnum_WrapsBothWays_SelectTakesTheNext_AndAliasesCountOnce()
        {
            Assert.Equal(GoreLevelType.None, OptionMenuEntry.NavigateFromEnum(GoreLevelType.BloodAndGore, OptionNavigation.SelectNext));
            Assert.Equal(GoreLevelType.BloodAndGore, OptionMenuEntry.NavigateFromEnum(GoreLevelType.None, OptionNavigation.SelectPrevious));
            Assert.Equal(GoreLevelType.BloodOnly, OptionMenuEntry.NavigateFromEnum(GoreLevelType.GreenBlood, OptionNavigation.Select));

            // OptionNavigation has five names for Select: three values to go round.
            Assert.Equal(OptionNavigation.SelectPrevious, OptionMenuEntry.NavigateFromEnum(OptionNavigation.Select, OptionNavigation.SelectNext));
        }

        [Fact]
        public void KeyBindPresets_BindEveryCustomisableAction_EachToItsOwnInput()
        {
            foreach (KeyboardConfigType preset in new[] { KeyboardConfigType.Qwerty, KeyboardConfigType.Azerty })
            {
                Dictionary<ActionInputType, int> binds = KeyBinds.Get(preset);
                List<int> inputs = KeyBinds.CustomisableActions.Select(a => binds[a]).ToList();

                Assert.DoesNotContain(0, inputs);
                Assert.Equal(inputs.Count, inputs.Distinct().Count());
            }
        }

        [Fact]
        public void KeyBindPresets_AzertyMovesOnlyUpLeftAndLastWeapon_AndDefaultIsQwerty()
        {
            Dictionary<ActionInputType, int> qwerty = KeyBinds.Get(KeyboardConfigType.Qwerty);
            Dictionary<ActionInputType, int> azerty = KeyBinds.Get(KeyboardConfigType.Azerty);

            Assert.Same(qwerty, KeyBinds.Get(KeyboardConfigType.Default));
            Assert.Equal(KeyboardInputHelper.GetInputCode(Keys.Z), azerty[ActionInputType.InGameDigitalMoveUp]);
            Assert.Equal(KeyboardInputHelper.GetInputCode(Keys.Q), azerty[ActionInputType.InGameDigitalMoveLeft]);
            Assert.Equal(KeyboardInputHelper.GetInputCode(Keys.A), azerty[ActionInputType.InGameLastWeapon]);
            Assert.Equal(
                new[] { ActionInputType.InGameDigitalMoveUp, ActionInputType.InGameDigitalMoveLeft, ActionInputType.InGameLastWeapon }.OrderBy(a => a).ToArray(),
                qwerty.Keys.Where(a => qwerty[a] != azerty[a]).OrderBy(a => a).ToArray());
            Assert.Equal(KeyBinds.Fixed[ActionInputType.MenuCancel], azerty[ActionInputType.MenuCancel]);
        }

        [Theory]
        [InlineData("example.org", "example.org", 30205)]
        [InlineData(" 10.0.0.2:31000 ", "10.0.0.2", 31000)]
        [InlineData("10.0.0.2:99999", "10.0.0.2", 30205)]
        [InlineData("::1", "::1", 30205)]
        [InlineData("[::1]:31000", "::1", 31000)]
        [InlineData("[fe80::1]", "fe80::1", 30205)]
        public void HostAddress_ReadsHostAndPort_OrKeepsTheDefaultPort(string text, string host, int port)
        {
            var address = new HostAddress(text, 30205);

            Assert.Equal(host, address.Address);
            Assert.Equal(port, address.Port);
        }

        [Fact]
        public void HostAddress_WritesIpv6InBrackets()
        {
            Assert.Equal("[::1]:31000", new HostAddress("::1", 31000).ToString());
            Assert.Equal("example.org:30205", new HostAddress("example.org", 30205).ToString());
        }
    }
}
