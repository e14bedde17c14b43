/*
 * Sets up the in-game version of the Steam leaderboard view, with smaller spacing and at most ten
 * entries. The table puts a large slate-gray title, a five-unit spacer, then the columns the base
 * class builds for the request.
 */
using System;
using FinalDays.Client.Models;
using FinalDays.Client.Services.Table;
using FinalDays.Client.Steam;
using Microsoft.Xna.Framework;
using Steamworks;

namespace FinalDays.Client.Services.Score
{
    internal class SteamLeaderboardDownloaderInGame : SteamLeaderboardDownloader
    {
        protected override int TableSpacing => 24;
        public override int MaxEntries => 10;

        protected override ICellView CreateTable(string title, SteamLeaderboardRequest request, Func<int, string> scoreFormatterFunc = null)
        {
            return new RowsView(new ICellView[] { new TextCellView(title, ContentProvider.LargeFont, Color.SlateGray), new SpacerCellView(5), GetLeaderboardColumns(request, scoreFormatterFunc) });
        }
    }
}
