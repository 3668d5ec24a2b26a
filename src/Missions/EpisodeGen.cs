/*
 * Builds a randomly generated episode Mission from a seed and the player's save history, plus a
 * few lookups used around it: station id mapping, display titles and ending selection. Build makes
 * one System.Random from the seed and threads it through every helper. It picks an episode type,
 * invents names into a Ctx and chooses a hook, place, problem and twist from the Pieces tables. It
 * then assembles an ordered list of MissionSteps (orders, narrative beats, station efforts,
 * captain's decisions, a closing beat and a debrief) and spreads a time budget over the beats.
 * Because every choice is drawn from that one generator in a fixed order, the same seed and the
 * same save history give the same episode. Moving, adding or removing a draw changes everything
 * drawn after it. The save is read to weight the choices and then written at the end, so each
 * Build call shapes the next one.
 */
using UnityEngine;

namespace Enterprise.Missions
{
    /// <summary>
    /// A static class with no per-instance state. Every table is readonly and the only mutable data
    /// it touches is the MissionSave passed into Build.
    /// </summary>
    public static class EpisodeGen
    {
    // Display titles for the station keys.
    public static string StationTitle(string key)
    {
        // Keys without a case, such as Helm or Science, fall to the default and come back
        // unchanged. A null key also reaches the default and returns null.
        switch (key)
        {
            case "Ops": return "Operations";
            case "Comms": return "Communications";
            case "Medical": return "Doctor";
            case "Nurse": return "Nurse";
            default: return key;
        }
    }

    // Map a crew station / action id from the game onto one of our episode station keys.
    // Returns null when the id matches none of them.
    public static string StationKey(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Lower-casing with the invariant culture makes the substring tests case-insensitive, so
        // "HelmStation" and "helmstation" both map to Helm.
        string s = id.ToLowerInvariant();
        // The tests run top to bottom and the first match wins, so an id that holds two fragments
        // gets the earlier key. For example, "medicalengineering" returns Engineering, because
        // "eng" is tested before "medic".
        if (s.Contains("helm")) return "Helm";
        if (s.Contains("ops") || s.Contains("oper")) return "Ops";
        if (s.Contains("comm")) return "Comms";
        if (s.Contains("sci")) return "Science";
        if (s.Contains("eng")) return "Engineering";
        if (s.Contains("tact")) return "Tactical";
        if (s.Contains("medic") || s.Contains("doctor") || s.Contains("surg")) return "Medical";
        if (s.Contains("nurse")) return "Nurse";
        return null;
    }

    /// <summary>
    /// The index into this array is the episode type number used across the class. Pieces,
    /// TitleParts, BoldLabels, CareLabels and KindLabels each have one row per entry here, in the
    /// same order, so these arrays must grow and shrink together.
    /// </summary>
    public static readonly string[] TypeNames = { "Exploration and science", "First contact and diplomacy", "Ship crisis", "Social and mystery on board", "Casual" };
    /// <summary>
    /// This is the pool PickStations draws from. Each entry has at least four JobDefs, which Effort
    /// relies on when it picks a job for a chosen station.
    /// </summary>
    public static readonly string[] Stations = { "Helm", "Ops", "Comms", "Science", "Engineering", "Tactical", "Medical", "Nurse" };

    /// <summary>
    /// Syllable tables for Name: one start, one middle and an optional ending.
    /// </summary>
    static readonly string[] S1 = { "Ka", "Vor", "Tel", "Zan", "Bel", "Or", "Ix", "Mar", "Sel", "Dra", "Nyr", "Qua", "Hal", "Tor", "Ves", "Yl", "Bre", "Cin", "Fey", "Gal" };
    static readonly string[] S2 = { "ra", "lo", "ni", "ta", "ven", "dar", "mi", "sha", "kor", "lis", "un", "eth", "ori", "ana", "ulu" };
    static readonly string[] S3 = { "n", "x", "th", "s", "r", "k", "ia", "on", "is", "ar", "um", "el", "a", "ix" };
    /// <summary>
    /// Appended to a generated name to form a species name.
    /// </summary>
    static readonly string[] SpeciesEnd = { "ans", "ites", "i", "oids", "ari", "ens" };
    static readonly string[] ShipKinds = { "freighter", "survey scout", "courier", "science cruiser", "cargo tender", "diplomatic yacht", "mining barge" };
    static readonly string[] Titles = { "Ambassador", "Envoy", "Captain", "Doctor", "Magistrate", "Chancellor", "Trader" };
    static readonly string[] Suffix = { "Prime", "Reach", "Minor", "Deep", "Drift" };

    /// <summary>
    /// Uniform pick. The array must be non-empty, since indexing with r.Next(0) on an empty array
    /// throws.
    /// </summary>
    static string Pick(System.Random r, string[] a) { return a[r.Next(a.Length)]; }
    /// <summary>
    /// Draws three or four values from r. The ending syllable is left out when r.Next(3) returns 0,
    /// a one-in-three chance. For example "Ka"+"ra"+"n" gives "Karan", or just "Kara" when the
    /// ending is skipped.
    /// </summary>
    static string Name(System.Random r) { return Pick(r, S1) + Pick(r, S2) + (r.Next(3) == 0 ? "" : Pick(r, S3)); }

    // ---------------- episode stories ----------------
    // pieces: [type][0]=hook [1]=place [2]=problem [3]=twist
    static readonly string[][][] Pieces = {
        new[] { // 0 exploration
            new[] { "Long-range sensors catch a faint, repeating pulse from deep space.", "A probe returns with readings nobody can explain.", "Starfleet forwards a one-line message: 'Look at {planet}.'", "A derelict drifts into sensor range, its lights still blinking.", "The ship's computer reports a star that was not there yesterday.", "A tangle of subspace chatter turns out to be a lullaby.", "Science notices {planet} is humming at the exact pitch of the warp core.", "A scrap of old Starfleet log arrives from a ship lost decades ago." },
            new[] { "the {star} system", "a nebula the colour of old brass", "the rings of {planet}", "a rogue moon between two stars", "the dark side of {planet}", "a drifting field of ice and glitter", "the edge of the {star} cluster", "an asteroid belt that sparkles" },
            new[] { "the signal is bouncing between three moons and nobody can find where it begins", "a spatial ripple keeps pushing the ship sideways", "the sensors see everything twice", "the derelict's doors open by themselves every ninety seconds", "the readings change whenever someone watches them", "a harmless-looking cloud is eating the ship's navigational data", "the ship's clocks start running at different speeds", "gravity around {planet} goes soft and bouncy", "every scan comes back in a language nobody speaks", "the anomaly copies the ship's own transponder code back at it" },
            new[] { "the signal is a message-in-a-bottle from a probe that wants to go home", "the phenomenon is a lonely creature that mirrors whatever it meets", "the derelict is a museum ship, and its guide program is delighted to have visitors", "the pulse is a beacon that only wants a reply", "the ripple is a school of harmless space-whales at play", "the cloud is a nursery and the ship is too loud", "the readings were never wrong; the maps were", "the 'star' is a lantern left by a long-gone civilisation" } },
        new[] { // 1 first contact
            new[] { "A ship answers a hail nobody remembers sending.", "{guest} appears at the edge of the system and politely asks to talk.", "A message arrives in perfect, slightly old-fashioned Federation Standard.", "The {species} ask, very formally, whether we have anything to trade.", "{person} requests permission to come aboard, with a very large gift basket.", "A fleet of tiny {species} ships circles the Enterprise like curious dolphins.", "The {species} announce that today is their First Day of Greeting, and we are late.", "A translation request arrives, flagged 'urgent, but friendly'." },
            new[] { "the {star} system", "the neutral zone around {planet}", "orbit of {planet}", "a trading post in the {star} reach", "the ceremonial moon of {planet}", "a space station shaped like a flower", "the border of {species} space", "a quiet corner of the {star} system" },
            new[] { "the universal translator turns every compliment into a rude word", "the {species} greet by trading hats, and nobody on the bridge has a hat", "{person} insists the treaty be sung, not signed", "the gift is a live animal that does not enjoy transporters", "our greeting accidentally promised them the captain's chair", "the {species} custom forbids anyone from speaking first, so nobody speaks", "two delegations arrive at once and will not share a corridor", "the gift basket is beeping", "the {species} thought our hail was an offer of marriage", "the dinner menu contains everything the {species} cannot eat" },
            new[] { "the misunderstanding was a joke the {species} tell every guest, and now they cannot stop laughing", "the translator was fine; the {species} simply speak in riddles for fun", "the gift is a seed that grows into a garden on the mess deck", "{person} is not a diplomat at all but a very nervous cook", "the treaty is really a recipe exchange", "the sullen delegation just misses their home cooking", "the hat custom turns out to be the only treaty needed", "the beeping gift is a music box that plays the Starfleet anthem, badly" } },
        new[] { // 2 ship crisis
            new[] { "An alarm chirps in Engineering, then in Sickbay, then everywhere.", "A coolant line starts whistling a tune.", "The lights flicker, steady, and flicker again.", "The warp core coughs.", "A hull sensor reports a draught on deck nine, where there is no hole.", "Life support insists everyone is breathing too much.", "A power coupling gets warm enough to toast bread.", "Sickbay reports a sudden queue of people with the same odd symptom.", "Sickbay calls the bridge: every biobed is suddenly taken, and the queue is growing." },
            new[] { "deck nine, section four", "the engineering bay", "the plasma conduits behind the mess hall", "the warp core chamber", "the environmental control room", "a Jefferies tube nobody likes", "the shuttlebay", "the main computer core", "sickbay, between the biobeds", "the quarantine corridor outside sickbay" },
            new[] { "a plasma leak is filling a corridor with a harmless but alarming purple glow", "a power surge is bouncing between the replicators and the lifts", "the artificial gravity has settled at 'mildly optimistic'", "the warp core is humming off-key and drifting out of balance", "a bad sensor has sealed the bulkheads around the bridge crew's coffee machine", "life support has decided the ship needs more humidity", "a cascade of tiny faults is making every door open only halfway", "the ship's temperature swings between tropical and arctic every few minutes", "a failed relay is ringing an alarm that nobody can switch off", "sickbay is full of people whose uniforms suddenly shrank", "a sickbay emergency fills every biobed within minutes", "a mystery illness is giving the crew a faint green glow" },
            new[] { "the real culprit is a cleaning drone that has been rerouting power for a nap", "a tiny energy being has moved into the conduits and is simply cold", "the fault was a typo in a maintenance order from three weeks ago", "the leak is a harmless coolant that tastes strongly of mint", "the surge was caused by the shipboard party's bass speakers", "the sensors are fine; a tribble is sitting on the console", "the 'symptom' is the whole crew sneezing from the dust in the new filters", "the warp core is fine and merely wants a software update", "the glow is only a harmless algae from the new hydroponic bay, and the doctor is delighted" } },
        new[] { // 3 social
            new[] { "Somebody's favourite mug has vanished from the mess hall.", "The replicator keeps producing strawberry jam, whatever anybody orders.", "A tribble is reported on deck six. Then on deck four.", "Rumours spread that someone on board has a secret birthday.", "A prank leaves every door chime playing the same song.", "Crew gossip says the quartermaster has been seen leaving the ship's garden at midnight.", "A letter of apology is found in the turbolift, signed by nobody.", "The captain's chair is found turned to face the wall.", "Sickbay logs a patient in excellent spirits with a very odd rash.", "A crewman is carried into sickbay with a tribble on their head." },
            new[] { "the mess hall", "the crew deck corridor", "the ship's garden", "the observation lounge", "the holodeck", "the cargo bay", "the crew quarters", "the arboretum", "sickbay" },
            new[] { "every witness remembers a different thing and all of them are very sure", "the clues point at three crew members who all have very good excuses", "the missing item keeps turning up in the wrong place", "the replicator logs show an order for 40 cakes at 03:00", "the culprit left a trail of glitter that leads in a circle", "somebody is leaving tiny, kind notes on the doors", "the tribble count is now unclear", "a surprise party was planned twice by two different people for two different dates", "the prank was so well done that nobody can work out how it was done", "the only camera that saw anything was pointed at the ceiling", "a mystery illness makes the whole mess hall hiccup in time", "an allergic reaction to alien food spreads from table to table", "a tribble checkup in sickbay finds far more tribbles than there were this morning" },
            new[] { "the 'thief' was the cleaning drone, which collects shiny things for a nest", "the notes were from the shy engineer who wanted to say thank you", "there is one tribble and it is simply very fast", "the double party is a gift from two friends who didn't talk to each other", "the glitter belongs to the crew's own quiet choir rehearsal", "the replicator is homesick and is trying to cook for everyone", "the culprit is the captain's own forgotten bet from last month", "the mug was never gone: it is on the bridge, full of cold coffee", "the rash is paint from the choir's costume rehearsal", "the allergy is only to the hot sauce, and the cook is mortified" } },
        new[] { // 4 casual
            new[] { "It is a quiet day on the bridge. Which is how it always starts.", "A small package arrives for the captain, labelled 'Do not open until tea time'.", "The ship is asked to ferry a very important cake.", "A friendly trader hails: 'Got a minute? And a favour?'.", "A shuttle returns with a passenger nobody remembers sending.", "Someone has entered the ship in an interstellar baking contest.", "A planet sends a postcard.", "The ship is invited to a picnic on a nearby moon." },
            new[] { "a calm stretch of space", "the picnic moon of {planet}", "a small market station", "the shuttlebay", "a sunny corner of the {star} system", "orbit of {planet}", "a gas giant with lovely rings", "a refuelling stop at the {star} reach" },
            new[] { "the cake is melting and the shuttle's cooling is not working", "the passenger is a very polite goat", "the trader's favour is bigger than the shuttle", "the picnic invitation was for a different, hungrier ship", "the postcard is a planet-sized rubber stamp that sticks to the hull", "the baking contest has a rival who plays dirty with sugar", "the package ticks, gently, with joy", "a sudden rainstorm hits the picnic on a planet with no sky", "the transporter keeps beaming up only the left shoes", "the ship's bell begins ringing for no reason" },
            new[] { "the goat is a very important dignitary in a very good disguise", "the package is a surprise from the crew's families back home", "the rival baker was simply lonely and wanted to bake together", "the postcard says 'Thank you' and nothing else", "the left shoes belong to a shoe-loving transporter spirit", "the rain was a planetary hug", "the cake was never the point: the point was the dance afterwards", "the trader's favour was just asking someone to listen" } }
    };

    /// <summary>
    /// One row of four title templates per episode type. The {planet}, {star}, {species} and
    /// {person} placeholders are filled by Ctx.Fill in Build.
    /// </summary>
    static readonly string[][] TitleParts = {
        new[] { "The {planet} Signal", "Light Over {planet}", "The Quiet Drifter", "Echoes of {star}" },
        new[] { "Hats of {planet}", "The {species} Accord", "A Gift for {person}", "Word of Greeting" },
        new[] { "Purple Corridor", "A Bad Day on Deck Nine", "Heat Over Engineering", "Hold the Line" },
        new[] { "The Missing Mug", "Whodunit on Deck Six", "The Party Nobody Planned", "Strawberry Jam" },
        new[] { "A Very Important Cake", "Picnic at {planet}", "Left Shoes", "Tea Time" }
    };

    /// <summary>
    /// A B-plot is used only when Build keeps one and the episode has at least six beats.
    /// </summary>
    static readonly string[] BPlots = {
        "Meanwhile, two junior officers are each too shy to tell the other about a birthday.",
        "Meanwhile, the chef swears the replicator is mocking his soup.",
        "Meanwhile, an ensign has lost a bet and must speak only in rhymes until the end of the shift.",
        "Meanwhile, the doctor and the engineer argue over whose tea is better.",
        "Meanwhile, the ship's cat has been found asleep on the main console, and nobody dares to move it.",
        "Meanwhile, a cadet is trying, very quietly, to teach the ship's computer to tell jokes.",
        "Meanwhile, somebody has hidden the captain's favourite biscuits in a very bad place.",
        "Meanwhile, two cousins on the crew are racing to see who will win the ship's chess tournament.",
        "Meanwhile, the quartermaster is taking inventory of all the left socks on board.",
        "Meanwhile, the night shift has started a small choir in the cargo bay." };

    /// <summary>
    /// Read only by FunnyLine, which takes the caller's Random rather than an episode seed.
    /// </summary>
    static readonly string[] Funny = {
        "A replicator, offended, serves nothing but mashed potatoes for the next hour.",
        "The turbolift announces every deck as 'basement'.",
        "The computer starts addressing the captain as 'sweetheart', then apologises, then does it again.",
        "A cloud of harmless glitter drifts across the bridge.",
        "All the doors chime the first line of a lullaby.",
        "The ship's lights turn a gentle disco purple for a minute.",
        "The coffee machine produces tea, and the tea tastes of cinnamon, and everyone agrees it is an improvement.",
        "Somebody's comm badge starts reading out the weather on a planet nobody has visited." };

    /// <summary>
    /// Build picks one line from each of these three style arrays and appends the capitalised
    /// twist, so every episode carries a bold, a careful and a kind ending. Ending chooses among
    /// them later.
    /// </summary>
    static readonly string[] EndBold = { "The captain's gamble pays off, and it gets a grin out of the whole bridge.", "Bold orders and a little luck carry the day with style.", "It is loud, a bit scorched and perfect." };
    static readonly string[] EndCareful = { "Patience wins the day: nothing is scratched, nothing is rushed, everything is understood.", "Every step is checked twice and the ship comes through spotless.", "Calm, careful and by the book, and the problem unravels." };
    static readonly string[] EndKind = { "Kindness opens the last door: everyone leaves as a friend.", "The captain's gentle way turns the whole thing into a good story to tell.", "Warmth beats cleverness today, and nobody minds." };
    /// <summary>
    /// One of these becomes the mission debrief text, shown with the Wrapup step added at the end
    /// of Build.
    /// </summary>
    static readonly string[] Debrief = { "Starfleet commends the crew for a job well done. The ship returns to free time.", "A good day's work, and a good story for the mess hall. The ship returns to free time.", "The log is filed, the tea is hot, and the crew is already telling it wrong. The ship returns to free time." };

    // ---------------- station jobs ----------------
    // Three competence levels (g|o|b) so that good and bad choices produce visibly different outcomes.
    sealed class JobDef { public string station, title, text; public string[] choices; }
    /// <summary>
    /// The params array lets a job carry two or three choices. Each choice is a string
    /// "tag|label|result", where tag is g, o or b, and Effort splits it on '|'.
    /// </summary>
    static JobDef J(string st, string title, string text, params string[] c) { return new JobDef { station = st, title = title, text = text, choices = c }; }

    /// <summary>
    /// Effort filters this table by station name and picks one entry uniformly. Texts may use
    /// {place}, which Effort replaces itself, and Ctx placeholders such as {guest} and {species}. A
    /// label or result must not contain '|', or the split in Effort would misread it.
    /// </summary>
    static readonly JobDef[] JobDefs = {
        J("Helm","A careful course","Helm, we must come in through a lane of drifting debris near {place}.",
            "g|Thread it slowly on thrusters|The ship slides through without a scratch.",
            "o|Go around the long way|We lose some time but nothing else.",
            "b|Full impulse, straight through|A chorus of tiny impacts drums on the hull. The hull is fine; the captain's tea is not."),
        J("Helm","Hold station","{guest} needs us to keep exactly the same distance while they work.",
            "g|Lock the station-keeping to their drift|Steady as a rock.",
            "b|Just eyeball it|We bob about like a cork, and they politely ask us to stop."),
        J("Helm","Sudden hazard","Something small and shiny appears dead ahead!",
            "g|Hard to port on thrusters|A neat swerve; the bridge crew barely notices.",
            "o|All stop|We stop. It is a lot of stopping.",
            "b|Ram it, it looks soft|It was soft. It was also sticky."),
        J("Helm","Park the ship","Helm, bring us into a graceful holding orbit at {place}.",
            "g|A textbook parking orbit|It looks so good that Ops applauds.",
            "o|A wide, safe orbit|Safe, if a little roomy.",
            "b|Spin us a little, for fun|The view is lovely. The coffee goes everywhere."),
        J("Ops","Route the power","Operations, the problem at {place} is taking a lot of power. Who gets it?",
            "g|Move power from the holodecks|The holodeck users complain briefly, then forget.",
            "o|Share it evenly|Everyone gets a bit less of everything.",
            "b|Take it from life support, just for a moment|Everyone suddenly feels extremely sleepy for ten seconds."),
        J("Ops","Shuttle traffic","Several small craft want to dock at once.",
            "g|Stagger them in a neat queue|Perfect order. A trader sends a thank-you note.",
            "o|Let the biggest go first|It works, mostly.",
            "b|First come, first served, all at once|The shuttlebay sounds like a market day."),
        J("Ops","The ship's inventory","Ops, we need something from storage that nobody can find.",
            "g|Search the logs by date|Found in under a minute.",
            "o|Send a drone to look|It finds it, after finding a few other things.",
            "b|Ask the whole ship over the intercom|Eleven people answer, none of them helpful."),
        J("Ops","Beam something over","A small crate must be beamed across, gently.",
            "g|Lock on and beam with a safety margin|The crate arrives perfectly.",
            "o|Take it over by shuttle|A little slower, but safe.",
            "b|Beam it right now, no margin|It arrives. Its contents have moved around."),
        J("Comms","A hail","{guest} is hailing us. Communications?",
            "g|Answer calmly and formally|The answering voice sounds relieved.",
            "o|Answer and ask them to repeat|Slow but friendly.",
            "b|Answer in your most casual voice|A pause. 'Did you just call me buddy?'"),
        J("Comms","Translation trouble","The translator is stumbling over a phrase from the {species}.",
            "g|Run it through the cultural database|'It means: welcome, friend.' Nice and clean.",
            "o|Ask them to say it more slowly|It takes a while, but they appreciate the effort.",
            "b|Guess|The guess is wrong, and quite rude."),
        J("Comms","Quiet channels","There is a lot of subspace noise around {place}.",
            "g|Filter it with a notch band|Crystal clear.",
            "o|Boost the gain a bit|It's clear enough.",
            "b|Maximum volume, everywhere|Every speaker on deck three screams."),
        J("Comms","A message home","Someone aboard wants to send a short message home.",
            "g|Queue it for the next relay window|It goes out cleanly. Morale goes up.",
            "b|Send it now through the open channel|Everyone along the route gets to read it."),
        J("Science","Analyze the reading","Science, the sensors found something odd at {place}. What do you make of it?",
            "g|Run a full spectral analysis|A clean, clear answer.",
            "o|Compare it to the database|A close match, but not exactly.",
            "b|Trust your gut|Your gut says 'tuna'. The tuna turns out to be a good guess, but still."),
        J("Science","Take a sample","Science, we may take a sample of the phenomenon.",
            "g|Use the containment field|The sample is safe and delighted to be studied.",
            "o|Take a small one|A little thin, but enough.",
            "b|Grab it with a bucket|The bucket is now interesting, and slightly sticky."),
        J("Science","Calibrate the sensors","The sensors drift whenever the ship turns.",
            "g|Recalibrate against a star|Perfect again.",
            "o|Switch to the backup array|It works, but with a mild squeak.",
            "b|Hit the console, gently|It works for exactly one minute."),
        J("Science","Predict what happens next","Science, what will the phenomenon do next?",
            "g|Model it three ways and compare|Three models agree: it'll be fine.",
            "o|Give your best estimate|Close enough to be useful.",
            "b|Flip a coin|It lands on its edge. Nobody trusts it after that."),
        J("Engineering","Fix the fault","Engineering, a coupling near {place} is overheating.",
            "g|Reroute through the backup and repair it|A clean fix, with a little pride.",
            "o|Cool it down and leave it for later|It will hold for now.",
            "b|Hit it with a spanner|It stops, then starts again, then sings."),
        J("Engineering","Balance the grid","The power grid is wobbling.",
            "g|Rebalance it by hand|Stable and smooth.",
            "o|Switch to auto|Stable, if a bit twitchy.",
            "b|Turn it off and on again|It's more of an 'off'."),
        J("Engineering","Warm up the core","The warp core needs to settle in.",
            "g|Run a slow, careful cycle|It purrs.",
            "o|Run the standard cycle|It hums nicely.",
            "b|Rush it|It makes a noise we do not usually make."),
        J("Engineering","Replace a part","A component has failed. Engineering?",
            "g|Fabricate a fresh one|It fits first time.",
            "o|Patch the old one|It looks awful, and it works.",
            "b|Borrow one from the coffee machine|The coffee machine will not be forgiven."),
        J("Tactical","Raise the shields","Tactical, we should raise shields as a precaution at {place}.",
            "g|Raise shields to a gentle level|Smooth, low-power, and safe.",
            "o|Full shields|Everything glows bright blue. Wasteful, but safe.",
            "b|Raise them late|The shields come up with a loud cough."),
        J("Tactical","Scan and report","Tactical, scan the area and report anything unfriendly.",
            "g|Scan on passive first, then active|Nothing unfriendly, and everyone politely unnoticed.",
            "o|Do a single active scan|Nothing found, and one startled whale.",
            "b|Spam the active scanner|The scanner picks up everything, including our own reflection."),
        J("Tactical","Secure the ship","Tactical, make sure nobody wanders in where they should not.",
            "g|Seal the sensitive decks quietly|Done. Nobody noticed.",
            "o|Post a guard at each door|It works; the guards are bored.",
            "b|Lock everything|Including the mess hall. Lunch is late."),
        // Medical stations: jobs for when something needs care.
        J("Medical","Triage","Doctor, several people reach sickbay at once from {place}. Who comes first?",
            "g|Treat the most serious first, send the rest to the nurse|Calm, quick and fair. The waiting area settles down.",
            "o|First come, first served|Fair enough, but one patient waits a bit longer.",
            "b|Treat whoever shouts loudest|The loudest one has a splinter. Everyone else glares."),
        J("Medical","Read the scan","Doctor, the medical scan of a patient from {place} is on the screen. What is it?",
            "g|Compare it with the last scan and pick the matching treatment|The diagnosis is clear, and so is the patient.",
            "o|Run one more scan to be sure|Slower, but the answer is right.",
            "b|Guess from the colour of the screen|The patient is fine. The guess was not."),
        J("Medical","Quarantine?","Doctor, a few crew members show the same odd symptom since {place}. Do we seal the ward?",
            "g|Quarantine only the affected beds and test everyone|Careful, calm and nobody panics.",
            "o|Seal the whole ward for an hour|Safe, if a bit dramatic. The ward grumbles.",
            "b|No need, it is probably nothing|It was nothing... and it was also catching. A few sneezes follow."),
        J("Medical","Administer the treatment","Doctor, the patient needs a treatment. Which one?",
            "g|The gentle dose, with a check after ten minutes|It works, and the patient asks for biscuits.",
            "o|The standard dose|Works as it should.",
            "b|Double dose, to be quick|The patient is cured, a little too cheerful, and dances in the corridor."),
        J("Medical","Allergic reaction","Doctor, someone ate the alien food from {place} and has turned puffy and purple.",
            "g|Identify the allergen, then give the antidote|Back to a normal colour within minutes.",
            "o|Give a general antihistamine|It works, slowly.",
            "b|Tell them to walk it off|They do, in circles, still purple."),
        J("Nurse","Assist the doctor","Nurse, the doctor needs an extra pair of hands for the case from {place}.",
            "g|Prepare the tray and hold the lamp steady|Everything is at hand before it is asked for.",
            "o|Fetch whatever the doctor calls for|It all arrives, in the order it was shouted.",
            "b|Rearrange the instruments 'to help'|The doctor spends a minute finding the scalpel."),
        J("Nurse","Round of the beds","Nurse, it is time for the round of the biobeds.",
            "g|Check each bed and note the numbers|Every number is written down, with a smile for each patient.",
            "o|A quick look at each bed|Nothing missed, nothing noted.",
            "b|Skip the quiet beds|The quiet bed was a crewman sneaking a nap."),
        J("Nurse","Calm a patient","Nurse, a patient from {place} is frightened and will not lie still.",
            "g|Sit down and talk softly|The patient relaxes, and tells you all about their garden.",
            "o|Offer a blanket and a warm drink|It helps a little.",
            "b|Say it is nothing to worry about|They worry about it quite loudly."),
        J("Nurse","Prepare the medicine","Nurse, the doctor has ordered a treatment for a patient from {place}.",
            "g|Check the label twice and mix it carefully|Exactly right, in your neat handwriting.",
            "o|Use the ready-made dose|Fast, and fine.",
            "b|Mix it from memory|The mixture is bright green. The doctor is pleased, but only because it is pretty."),
        J("Nurse","Tribble checkup","Nurse, a small furry visitor needs a checkup after {place}.",
            "g|Weigh it, check its purr and write a report|The tribble is healthy, happy and now slightly famous.",
            "o|Give it a quick pat and a biscuit|One satisfied tribble.",
            "b|Count the tribbles|There are more every time you count."),
        J("Tactical","Watch the neighbours","Tactical, keep an eye on {guest}.",
            "g|Track them politely from a distance|They seem pleased to be seen.",
            "b|Point the targeting scanner at them|They hail us at once. They are not pleased."),
    };

    /// <summary>
    /// Keyed by episode type, with values that are indexes into that type's hook row of Pieces.
    /// Here they mark the two sickbay hooks of the crisis row and the rash and carried-in crewman
    /// hooks of the social row. Reordering a Pieces row without updating these indexes would flag
    /// the wrong entries as medical.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<int, int[]> MedHooks = new System.Collections.Generic.Dictionary<int, int[]>
    {
        { 2, new[] { 7, 8 } },
        { 3, new[] { 8, 9 } }
    };
    /// <summary>
    /// Indexes into the place rows of Pieces. For type 2 these are the two sickbay locations; for
    /// type 3 it is sickbay.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<int, int[]> MedPlaces = new System.Collections.Generic.Dictionary<int, int[]>
    {
        { 2, new[] { 8, 9 } },
        { 3, new[] { 8 } }
    };
    /// <summary>
    /// Indexes into the problem rows of Pieces. These are the sickbay and illness problems of the
    /// crisis row and the illness, allergy and tribble-checkup problems of the social row.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<int, int[]> MedProblems = new System.Collections.Generic.Dictionary<int, int[]>
    {
        { 2, new[] { 9, 10, 11 } },
        { 3, new[] { 10, 11, 12 } }
    };

    /// <summary>
    /// True only when the type has an entry and that entry lists index i. Types with no key, such
    /// as 0, 1 and 4, return false without an error.
    /// </summary>
    static bool In(System.Collections.Generic.Dictionary<int, int[]> d, int type, int i)
    {
        int[] arr;
        // TryGetValue runs first, so IndexOf only runs on an array that exists.
        return d.TryGetValue(type, out arr) && System.Array.IndexOf(arr, i) >= 0;
    }

    // True when this build contains something that Doctor and Nurse are shown: an injury,
    // an illness, an accident, an allergic reaction or a find that needs checking. Casual
    // pleasantries (cakes, picnics, greetings) deliberately stay clear of medical stations.
    static bool NeedsMedical(int type, int hook, int place, int problem)
    {
        // Any one match is enough. For example, type 2 with place 8 (sickbay) brings in medical
        // even if the hook and problem are mechanical. Types 0, 1 and 4 never match because the
        // three tables have no keys for them.
        return In(MedHooks, type, hook) || In(MedPlaces, type, place) || In(MedProblems, type, problem);
    }

    /// <summary>
    /// Indexed [type][0 or 1]. Decide draws r.Next(2) to choose between the two labels, so every
    /// row needs exactly two entries.
    /// </summary>
    static readonly string[][] BoldLabels = {
        new[] { "Go closer and look for ourselves", "Pick it up and see what it does" },
        new[] { "Be direct and make the first offer", "Accept the gift on the spot" },
        new[] { "Push through at full power", "Take the risky shortcut" },
        new[] { "Confront the suspects at once", "Set a clever trap" },
        new[] { "Say yes to the whole thing", "Jump in with both feet" }
    };
    static readonly string[][] CareLabels = {
        new[] { "Keep our distance and observe", "Run another round of checks" },
        new[] { "Follow protocol to the letter", "Ask for more time" },
        new[] { "Slow down and do it by the book", "Isolate the area first" },
        new[] { "Interview everyone calmly", "Check the logs first" },
        new[] { "Ask a few more questions", "Say 'not yet, thank you'" }
    };
    static readonly string[][] KindLabels = {
        new[] { "Reach out and say hello", "Treat it as a guest" },
        new[] { "Offer something of ourselves", "Ask what they need" },
        new[] { "Reassure the crew first", "Ask the people affected for help" },
        new[] { "Invite everyone for tea", "Forgive and talk it out" },
        new[] { "Share it with everybody", "Turn it into a small party" }
    };
    /// <summary>
    /// Decide picks one result at random for the bold choice, independent of which label was drawn.
    /// </summary>
    static readonly string[] BoldResult = { "A daring move. The crew exchange a look, then a grin.", "It's a little rough around the edges, but it works." };
    static readonly string[] CareResult = { "Slow and steady. Nobody is rushed, nobody is upset.", "A careful hand pays off, with a little extra time spent." };
    static readonly string[] KindResult = { "A warm gesture that is noticed and remembered.", "Kindness does what cleverness could not." };

        // ---------------- build ----------------
        public static Mission Build(int type, int seed, MissionSave save)
        {
            // Every random decision in this method and its helpers comes from this one generator.
            // Reproducing an episode therefore depends on the seed, on the draw order below and on
            // the save history read by PickType, PickAvoiding and PickStations.
            System.Random r = new System.Random(seed);
            // Any out-of-range type, such as -1, asks for a weighted pick. That pick consumes
            // draws before the names are made, so the same seed gives different names with an
            // explicit type than with an automatic one.
            if (type < 0 || type >= TypeNames.Length) type = PickType(r, save);

            Ctx c = new Ctx();
            // Star names get a suffix, for example "Karan Prime". Species names get an ending such
            // as "ans", giving for example "Vorlians".
            c.planet = Name(r); c.star = Name(r) + " " + Pick(r, Suffix); c.species = Name(r) + Pick(r, SpeciesEnd);
            // The guest is the same string as the ship, such as "the courier Telni", so {guest}
            // and {ship} read alike in every text.
            c.ship = "the " + Pick(r, ShipKinds) + " " + Name(r); c.guest = c.ship; c.person = Pick(r, Titles) + " " + Name(r); c.crewman = Name(r);

            string[][] pc = Pieces[type];
            // The hook and twist are uniform. The place and problem go through PickAvoiding so
            // that a "type:index" pair remembered in the save is less likely to repeat.
            int hook = r.Next(pc[0].Length);
            int place = PickAvoiding(r, pc[1].Length, save.recentPlaces, type);
            int problem = PickAvoiding(r, pc[2].Length, save.recentProblems, type);
            int twist = r.Next(pc[3].Length);

            // Each chosen template is filled with this episode's names before use.
            string hookS = c.Fill(pc[0][hook]), placeS = c.Fill(pc[1][place]), problemS = c.Fill(pc[2][problem]), twistS = c.Fill(pc[3][twist]);

            // Social and casual episodes always get a B-plot. Other types get one 45% of the time,
            // and because || short-circuits, that r.Next(100) draw happens only for types 0 to 2,
            // which shifts every later draw for them.
            string bPlot = (type == 4 || type == 3 || r.Next(100) < 45) ? c.Fill(Pick(r, BPlots)) : null;
            string titleS = c.Fill(Pick(r, TitleParts[type]));

            Mission m = new Mission();
            // epType stores the display name rather than the index.
            m.kind = MissionKind.Episode; m.epType = TypeNames[type];
            m.title = titleS; m.locationName = placeS; m.seed = seed;
            // For example, seed 42 gives the id "Episode-42", so two episodes built from the same
            // seed share an id.
            m.id = "Episode-" + seed;
            m.teaser = hookS;

            // Beats: 4 adds a captain's call, 5 the twist, 6 the B-plot, 7 a second effort, 8 a second call.
            int beats = r.Next(3, 9);
            // beats is 3 to 8 because the upper bound of Next is exclusive. The base length runs
            // from 480 s at 3 beats to 2400 s at 8, so 5 beats gives 480 + 0.4 × 1920 = 1248 s.
            // That base is then scaled by a random 0.75 to 1.25.
            float target = Mathf.Lerp(480f, 2400f, (beats - 3) / 5f) * Mathf.Lerp(0.75f, 1.25f, (float)r.NextDouble());
            // This keeps the target within 8 to 40 minutes. For example, 3 beats at factor 0.75
            // gives 360 s, which becomes 480 s, and 8 beats at 1.25 gives 3000 s, which becomes
            // 2400 s.
            target = Mathf.Clamp(target, 8f * 60f, 40f * 60f);

            bool withFork = beats >= 4, withTwist = beats >= 5, withFork2 = beats >= 8; // captain forks
            bool withB = beats >= 6 && bPlot != null;
            bool withSplit = beats >= 7;
            // The wanted station count is 3 to 5. Medical and Nurse, when forced in, count toward
            // it.
            int want = r.Next(3, 6);

            // Doctor and Nurse are brought in when the build involves something that is
            // actually treated: an injury, an illness, an accident, an allergic reaction,
            // or a finding that has to be examined.
            bool needMedical = NeedsMedical(type, hook, place, problem);

            // Which stations play: 3-5 different stations, weighted away from recently used ones.
            System.Collections.Generic.List<string> stations = PickStations(r, want, save, type, needMedical);
            // The chosen stations are recorded on the mission in draw order, which is also the
            // order the effort split below uses.
            m.stationsUsed.AddRange(stations);

            System.Collections.Generic.List<MissionStep> steps = new System.Collections.Generic.List<MissionStep>();
            // Every episode opens with the orders step and the "Trouble" beat, followed by the
            // optional B-plot beat.
            steps.Add(Orders("Orders: " + titleS, hookS + "\n\nLocation: " + placeS + ".\n\nStand by, Captain. The bridge crew are at their stations.", "hook"));
            steps.Add(Beat("Trouble", "But " + problemS + ".", 0f, "wrong"));
            if (withB) steps.Add(Beat("Meanwhile", bPlot, 0f, "bplot"));

            // Split stations into one or two effort beats.
            System.Collections.Generic.List<string> efforts = new System.Collections.Generic.List<string>(stations);
            System.Collections.Generic.List<string> efforts2 = new System.Collections.Generic.List<string>();
            // The split needs at least seven beats and at least four stations. With 5 stations,
            // half is 2: effort1 gets the first two and effort2 the last three. With only 3
            // stations nothing is split and effort2 never appears.
            if (withSplit && stations.Count >= 4) { int half = stations.Count / 2; efforts2 = efforts.GetRange(half, efforts.Count - half); efforts = efforts.GetRange(0, half); }

            // After effort1 comes the twist, then the first captain's call, then effort2, then the
            // second call. Each is added only if its flag is set.
            steps.Add(Effort(efforts, r, c, placeS, problemS, "effort1"));
            if (withTwist) steps.Add(Beat("A new wrinkle", "Then " + twistS + ".", 0f, "twist"));
            if (withFork) steps.Add(Decide(type, placeS, r, "captain1"));
            if (withSplit && efforts2.Count > 0) steps.Add(Effort(efforts2, r, c, placeS, problemS, "effort2"));
            if (withFork2) steps.Add(Decide(type, placeS, r, "captain2"));
            // Third act, always present: whatever the captains did, things come right at the end.
            MissionStep good = Beat("Everything comes right", "", 0f, "right"); good.bodyName = "@END"; steps.Add(good);

            // Distribute narrative beats across the time budget (efforts + decisions take their own time).
            int beatCount = 0;
            // This counts the narrative beats: Trouble and the closing beat, plus Meanwhile and
            // the twist when present, so two to four.
            for (int i = 0; i < steps.Count; i++) if (steps[i].type == StepType.Beat) beatCount++;
            // A fixed estimate of the time taken by non-beat steps: 45 s per non-empty effort and
            // 60 s per captain's call. It is not taken from the seconds those steps actually
            // carry.
            float effortSecs = 45f * (efforts.Count > 0 ? 1 : 0) + 45f * (efforts2.Count > 0 ? 1 : 0) + 60f * ((withFork ? 1 : 0) + (withFork2 ? 1 : 0));
            // The narrative share gets at least 60 s per beat even when the estimate would eat the
            // whole target. For example, a target of 2400 s with two efforts and two calls gives
            // 2400 − 210 = 2190 s.
            float narrBudget = Mathf.Max(60f * beatCount, target - effortSecs);
            float[] weights = new float[steps.Count]; float wsum = 0f;
            // Only beats get a weight, from 0.6 to 1.4. Other steps keep weight 0 and keep their
            // own seconds.
            for (int i = 0; i < steps.Count; i++) if (steps[i].type == StepType.Beat) { weights[i] = 0.6f + (float)r.NextDouble() * 0.8f; wsum += weights[i]; }
            // Each beat gets its weighted share of the budget, with a floor of 20 s. For example,
            // 4 beats with weights summing to 4.0 and a budget of 2190 s give a beat of weight 1.0
            // about 547 s. Because of the floor, the total can slightly exceed the budget.
            for (int i = 0; i < steps.Count; i++) if (steps[i].type == StepType.Beat) steps[i].seconds = Mathf.Max(20f, narrBudget * weights[i] / wsum);

            // The built steps are copied into the mission. The debrief and any legacy steps are
            // added to m.steps directly afterwards.
            m.steps.AddRange(steps);

            // Endings: one per captain's style (bold / careful / kind), each closing on the twist.
            string twistEnding = " " + char.ToUpperInvariant(twistS[0]) + twistS.Substring(1) + ".";
            // The twist is capitalised and turned into a sentence. For example, "the pulse is a
            // beacon that only wants a reply" becomes " The pulse is a beacon that only wants a
            // reply.". This relies on every twist string being non-empty.
            m.endBold = Pick(r, EndBold) + twistEnding;
            m.endCareful = Pick(r, EndCareful) + twistEnding;
            m.endKind = Pick(r, EndKind) + twistEnding;
            m.debrief = Pick(r, Debrief);
            // The Wrapup step is added last, so it closes the mission, and the legacy splice below
            // inserts before it.
            m.steps.Add(new MissionStep { type = StepType.Wrapup, title = "Debrief", tag = "debrief" });

            // Sometimes an exploration episode splices in the steps of a legacy mission right after
            // the first effort, leaving out its orders and wrap-up.
            if (type == 0 && r.Next(100) < 30)
            {
                // Any exception from generating or splicing the legacy mission is swallowed, so
                // Build still returns the episode. The r.Next draws made before the failure still
                // count.
                try
                {
                    // The legacy kind is drawn as 0, 1 or 2 from the episode's generator. The
                    // legacy mission gets seed + 17, so its own randomness differs from this
                    // episode's seed.
                    Mission legacy = MissionTemplates.Generate((MissionKind)r.Next(0, 3), seed + 17, -1);
                    if (legacy != null)
                    {
                        // The insertion point is just after the effort1 step, so spliced steps
                        // come before the twist and the captain's calls. at keeps the legacy steps
                        // in their own order as it advances.
                        int at = 0;
                        for (int i = 0; i < m.steps.Count; i++) if (m.steps[i].tag == "effort1") { at = i + 1; break; }
                        for (int i = 0; i < legacy.steps.Count; i++)
                        {
                            var st = legacy.steps[i];
                            // Legacy orders and wrap-up steps are skipped, so the mission keeps
                            // only its own opening orders and debrief.
                            if (st.type == StepType.Orders || st.type == StepType.Wrapup) continue;
                            m.steps.Insert(at++, st);
                        }
                        // The location is replaced by the legacy one, and recipe is set here so
                        // the summary below can append "legacy:" and the legacy kind.
                        m.locationName = legacy.locationName; m.recipe = "legacy:" + legacy.kind;
                    }
                }
                catch (System.Exception) { }
            }

            // Remember what was used.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The summary records the indexes behind each choice, for example "type=Casual |
            // hook#2 place#0 problem#5 twist#1 | guest=… | bplot=yes | beats=6 ~20 min |
            // stations=Helm,Ops,Science".
            sb.Append("type=").Append(TypeNames[type]);
            sb.Append(" | hook#").Append(hook).Append(" place#").Append(place).Append(" problem#").Append(problem).Append(" twist#").Append(twist);
            sb.Append(" | guest=").Append(c.guest).Append(" | bplot=").Append(bPlot != null ? "yes" : "no");
            sb.Append(" | beats=").Append(beats).Append(" ~").Append(Mathf.RoundToInt(target / 60f)).Append(" min");
            sb.Append(" | stations=").Append(string.Join(",", stations.ToArray()));
            // In this method recipe is assigned only by the splice above, and then it is appended
            // here before being overwritten on the next line.
            if (m.recipe != null) sb.Append(" | ").Append(m.recipe);
            m.recipe = "\"" + titleS + "\"  " + sb;
            // The save is updated only after a successful build. The place and problem keys use
            // the same "type:index" form that PickAvoiding checks, and the types keep the last 4
            // entries while the stations keep the last 10.
            Remember(save.recentTypes, type.ToString(), 4);
            Remember(save.recentPlaces, type + ":" + place, 4);
            Remember(save.recentProblems, type + ":" + problem, 4);
            for (int i = 0; i < stations.Count; i++) Remember(save.recentStations, stations[i], 10);
            return m;
        }

        /// <summary>
        /// The new entry goes at the end and the oldest are dropped from the front until the list
        /// fits. For example, with max 4, adding a fifth entry removes the first.
        /// </summary>
        static void Remember(System.Collections.Generic.List<string> l, string s, int max)
        {
            l.Add(s);
            while (l.Count > max) l.RemoveAt(0);
        }
        static int PickType(System.Random r, MissionSave save)
        {
            // Each type starts at weight 1 and is multiplied by 0.2 for each time it appears in
            // the recent types. The most recent type is then set to 0, so it cannot repeat
            // immediately. For example, with recent ["2","0","2"], type 2 gets 0, type 0 gets 0.2
            // and types 1, 3 and 4 get 1, for a sum of 3.2.
            float[] w = new float[TypeNames.Length]; float sum = 0f;
            for (int i = 0; i < w.Length; i++)
            {
                w[i] = 1f; string ti = i.ToString();
                for (int k = 0; k < save.recentTypes.Count; k++) if (save.recentTypes[k] == ti) w[i] *= 0.2f;
                if (save.recentTypes.Count > 0 && save.recentTypes[save.recentTypes.Count - 1] == ti) w[i] = 0f;
                sum += w[i];
            }
            // If every weight is zero, the pick falls back to a uniform one so a type is still
            // returned.
            if (sum <= 0f) return r.Next(TypeNames.Length);
            float d = (float)r.NextDouble() * sum;
            // A weighted pick: subtract each weight until the random point is used up. The return
            // 0 after the loop only catches float rounding that leaves d just above zero.
            for (int i = 0; i < w.Length; i++) { d -= w[i]; if (d <= 0f) return i; }
            return 0;
        }
        static int PickAvoiding(System.Random r, int count, System.Collections.Generic.List<string> recent, int type)
        {
            // Up to 12 uniform tries to find an index whose "type:index" key is not in the recent
            // list. If they all hit recent entries, a final uniform pick is returned even if it
            // repeats.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                int i = r.Next(count);
                if (!recent.Contains(type + ":" + i)) return i;
            }
            return r.Next(count);
        }
        static bool IsMedStation(string s) { return s == "Medical" || s == "Nurse"; }

        /// <summary>
        /// The stations are picked without repeats: each one chosen is removed from the pool. The
        /// result can be shorter than count only if the pool runs out.
        /// </summary>
        static System.Collections.Generic.List<string> PickStations(System.Random r, int count, MissionSave save, int type, bool needMedical)
        {
            System.Collections.Generic.List<string> pool = new System.Collections.Generic.List<string>(Stations);
            System.Collections.Generic.List<string> res = new System.Collections.Generic.List<string>();

            // When the build needs care, the Doctor always comes and the Nurse usually does.
            if (needMedical)
            {
                // Medical, plus Nurse with a 70% chance, is placed first in the result. That puts
                // these stations in the first effort when the stations are split.
                res.Add("Medical"); pool.Remove("Medical");
                if (r.Next(100) < 70) { res.Add("Nurse"); pool.Remove("Nurse"); }
            }

            while (res.Count < count && pool.Count > 0)
            {
                // Otherwise the Doctor and the Nurse stay in the draw at a reduced weight,
                // a little higher in crisis and social builds.
                float[] w = new float[pool.Count]; float sum = 0f;
                for (int i = 0; i < pool.Count; i++)
                {
                    int recentCount = 0;
                    for (int k = 0; k < save.recentStations.Count; k++) if (save.recentStations[k] == pool[i]) recentCount++;
                    // A station with no recent use weighs 3, one use weighs 1.5, and two or more
                    // weigh 0.7.
                    w[i] = recentCount == 1 ? 1.5f : (recentCount == 0 ? 3f : 0.7f); // a fresh station is a bit more likely
                    // For example, a Nurse never used recently in an exploration episode weighs 3
                    // × 0.4 = 1.2, and in a crisis episode 3 × 0.8 = 2.4.
                    if (IsMedStation(pool[i])) w[i] *= (type == 2 || type == 3) ? 0.8f : 0.4f;
                    sum += w[i];
                }
                // chosen starts at the last station so that float rounding leaving d above zero
                // after the loop still selects a station.
                float d = (float)r.NextDouble() * sum; int chosen = pool.Count - 1;
                for (int i = 0; i < pool.Count; i++) { d -= w[i]; if (d <= 0f) { chosen = i; break; } }
                res.Add(pool[chosen]); pool.RemoveAt(chosen);
            }
            return res;
        }

        static MissionStep Orders(string title, string text, string tag) { return new MissionStep { type = StepType.Orders, title = title, text = text, tag = tag }; }
        /// <summary>
        /// Beats start at 0 seconds. Build sets their real length once all steps exist.
        /// </summary>
        static MissionStep Beat(string title, string text, float seconds, string tag) { return new MissionStep { type = StepType.Beat, title = title, text = text, seconds = seconds, tag = tag }; }

        /// <summary>
        /// Builds one job per station in the list, each with its own random job, duration and
        /// shuffled choices, all drawn from r in station order.
        /// </summary>
        static MissionStep Effort(System.Collections.Generic.List<string> stations, System.Random r, Ctx c, string place, string problem, string tag)
        {
            MissionStep s = new MissionStep { type = StepType.Effort, title = "All hands", tag = tag };
            s.text = "The crew set to work.";
            for (int i = 0; i < stations.Count; i++)
            {
                System.Collections.Generic.List<JobDef> cands = new System.Collections.Generic.List<JobDef>();
                // Only jobs whose station text matches exactly are candidates. A station name
                // missing from JobDefs would leave this list empty, and the indexing on the next
                // line would throw.
                for (int k = 0; k < JobDefs.Length; k++) if (JobDefs[k].station == stations[i]) cands.Add(JobDefs[k]);
                JobDef jd = cands[r.Next(cands.Count)];
                StationJob j = new StationJob();
                j.station = stations[i];
                j.title = jd.title;
                // Ctx.Fill does not handle {place}, so it is replaced here with the already-filled
                // place string.
                j.text = c.Fill(jd.text).Replace("{place}", place);
                // There is a 60% chance of a timed job of 90 to 149 s, since Next(0, 60) gives 0
                // to 59. Otherwise the job gets 240 s.
                j.seconds = (r.Next(100) < 60) ? 90f + r.Next(0, 60) : 240f;
                for (int k = 0; k < jd.choices.Length; k++)
                {
                    // Each choice string must have three parts, or p[2] throws.
                    string[] p = jd.choices[k].Split('|'); // g|o|b tag, label, result
                    MissionChoice ch = new MissionChoice();
                    // g maps to 1, b to -1, and any other tag, such as o, maps to 0.
                    ch.quality = p[0] == "g" ? 1 : (p[0] == "b" ? -1 : 0);
                    ch.label = p[1];
                    ch.result = p[2];
                    j.choices.Add(ch);
                }
                // Shuffle the order so the good choice is not always listed first.
                for (int k = j.choices.Count - 1; k > 0; k--)
                {
                    // A Fisher–Yates shuffle: each position from the end swaps with a random
                    // position at or before it. For a two-choice job, that is a single 50% swap.
                    int swap = r.Next(k + 1);
                    MissionChoice tmp = j.choices[k]; j.choices[k] = j.choices[swap]; j.choices[swap] = tmp;
                }
                s.jobs.Add(j);
            }
            return s;
        }

        // Three real options, all credible: a bold move, a careful look, a kind answer.
        static MissionStep Decide(int type, string place, System.Random r, string tag)
        {
            // The decision allows 150 s and carries defaultChoice = 1.
            MissionStep d = new MissionStep { type = StepType.Decision, tag = tag, title = "Captain's call",
                text = "Captain, the crew has done what they can. How do we handle this at " + place + "?",
                seconds = 150f, defaultChoice = 1 };
            // The three choices are added in the fixed order bold, careful, kind, with styles 1, 2
            // and 3. Only the bold choice draws a funny flag, with a 40% chance. Each call first
            // draws the label, then the result, so this order fixes the sequence of draws.
            d.choices.Add(Dec(1, BoldLabels[type][r.Next(2)], Pick(r, BoldResult), 1, 1, r.Next(100) < 40));
            // The careful choice shifts danger by −1 and gives no discovery. The bold choice
            // shifts danger by +1 and the kind choice by 0, and both give one discovery.
            d.choices.Add(Dec(2, CareLabels[type][r.Next(2)], Pick(r, CareResult), -1, 0, false));
            d.choices.Add(Dec(3, KindLabels[type][r.Next(2)], Pick(r, KindResult), 0, 1, false));
            return d;
        }
        static MissionChoice Dec(int style, string label, string result, int danger, int disc, bool funny) { return new MissionChoice { style = style, label = label, result = result, dangerShift = danger, discoveries = disc, funny = funny }; }

        /// <summary>
        /// Uses the caller's Random, so which line comes out is not tied to the episode seed.
        /// </summary>
        public static string FunnyLine(System.Random r) { return Pick(r, Funny); }
        public static string Ending(Mission m)
        {
            int b = m.boldness, ca = m.caution, k = m.kindness;
            // Bold wins any tie as long as it is above zero. For example, boldness 2, caution 2
            // and kindness 1 gives the bold ending.
            if (b >= ca && b >= k && b > 0) return m.endBold;
            // Kind beats careful on a tie. For example, boldness 0, caution 1 and kindness 1 gives
            // the kind ending, while boldness 1, caution 3 and kindness 0 reaches the careful
            // ending.
            if (k >= ca && k > 0) return m.endKind;
            if (ca > 0) return m.endCareful;
            // When no counter is above zero, the kind ending is used.
            return m.endKind;
        }

        /// <summary>
        /// Holds the names invented for one episode, so every template filled during that Build
        /// uses the same planet, star, species and people.
        /// </summary>
        sealed class Ctx
        {
            public string planet, star, species, ship, guest, person, crewman;
            /// <summary>
            /// The placeholders are replaced one after another; {crew} maps to the crewman field.
            /// {place} is not handled here and is replaced separately in Effort. All fields are
            /// assigned in Build before Fill is first called.
            /// </summary>
            public string Fill(string t) { return t.Replace("{planet}", planet).Replace("{star}", star).Replace("{species}", species).Replace("{ship}", ship).Replace("{guest}", guest).Replace("{person}", person).Replace("{crew}", crewman); }
        }
    }
}
