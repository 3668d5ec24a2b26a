/*
 * Crew divisions, and duty shifts with Relief beside the three lettered ones.
 */
namespace Enterprise.Crew
{
    public enum CrewDivision { Command, Operations, Sciences }

    public enum CrewShift { Alpha, Beta, Gamma, Relief }
}
