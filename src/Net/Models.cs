/*
 * Rank, division and role enums.
 */
namespace Enterprise.Net
{
    /// <summary>
    /// Values run from 0 for Guest to 7 for Captain, so numeric comparison follows this declaration
    /// order.
    /// </summary>
    public enum Rank
    {
        Guest, Cadet, Ensign, LtJG, Lieutenant, LtCommander, Commander, Captain
    }

    public enum Division { Command, Operations, Sciences }

    public enum Role
    {
        Guest,
        Cadet,
        Crewman,
        Helm,
        Operations,
        Communications,
        Science,
        Engineering,
        Tactical,
        FirstOfficer,
        Captain,
        Doctor,
        Nurse,
    }
}
