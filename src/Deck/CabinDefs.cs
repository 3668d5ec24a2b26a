namespace Enterprise.Deck
{
    /// <summary>The controls a door panel can host.</summary>
    public enum DoorControl
    {
        /// <summary>
        /// Reordering renumbers members, shifting any value stored as an int.
        /// </summary>
        Bell, LockOutside, LockInside, LetIn, Enter, Lights, Comms, Report, Exit
    }

    /// <summary>Where the lift can go.</summary>
    public enum LiftDest { Bridge, CrewDeck, Sickbay }

    /// <summary>The panel's own little colour palette.</summary>
    public enum PanelLook { Idle, On, Red, RedOn }
}
