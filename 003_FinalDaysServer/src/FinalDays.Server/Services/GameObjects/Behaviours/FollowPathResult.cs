/*
 * Reports a path-following outcome: still following, finished, failed, or no path found.
 */
namespace FinalDays.Server.Services.GameObjects.Behaviours
{
    enum FollowPathResult
    {
        Following,
        Finished,
        Failed,
        NoPath
    }
}
