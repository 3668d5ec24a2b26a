/*
 * Crew enums for species, station, duty status, trait and alert level; each value's underlying int
 * counts up from zero in declaration order.
 */
namespace Enterprise.Crew
{
    public enum CrewSpecies { Human, Vulcan, Andorian, Tellarite, Betazoid, Bolian, Denobulan, Trill }

    public enum CrewStation
    {
        Helm, Ops, Comms, Science, Engineering, Tactical, Command, Medical, Nurse
    }

    public enum CrewStatus { OnDuty, OffShift, Weekend, Injured, Replaced, Dismissed, Dead }

    public enum CrewTrait
    {
        Bold,
        Cautious,
        ByTheBook,
        Curious,
        Sardonic,
        Warm,
        Anxious,
        Ambitious,
    }

    public enum ShipAlert { Green, Yellow, Red }
}
