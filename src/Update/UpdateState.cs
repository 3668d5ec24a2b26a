/*
 * Update check states; Idle is value zero, the default.
 */
namespace Enterprise.Update
{
    public enum UpdateState { Idle, Checking, UpToDate, Newer, Failed }
}
