/*
 * Builds a crew roster deterministically from an integer seed. BuildRoster generates one member
 * for every CrewStation value in each of four shifts, then links members with two-way
 * relationships. Generate draws species, name, rank, stats, traits and seeds from one shared
 * Random, so the order of draws fixes every result for a given seed. AddMissingMedical tops up a
 * saved roster's medical and nurse posts from its own seed offset. Gender is read from the
 * given-name lists, with the voice seed as a fallback.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.Crew
{
    /// <summary>Procedural, deterministic roster seeded from an integer.</summary>
    public static class CrewGenerator
    {
        /// <summary>
        /// A null last array means the species uses given names only, as the Vulcan pool does.
        /// </summary>
        class NamePool { public string[] first, last; public NamePool(string[] f, string[] l){first=f;last=l;} }
        /// <summary>
        /// RandomName indexes this directly, so a species without an entry would throw
        /// KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<CrewSpecies, NamePool> Pools = new Dictionary<CrewSpecies, NamePool>
        {
            { CrewSpecies.Human, new NamePool(new[]{"Amara","Mateo","Lena","Sora","Priya","Jonas","Nadia","Kofi","Elena","Tariq","Ingrid","Diego","Mei","Oskar","Zainab","Luca"},
              new[]{"Okafor","Vargas","Kowalski","Tanaka","Nair","de Vries","Haddad","Mensah","Rossi","Hassan","Lindqvist","Moreno","Chen","Novak","Adeyemi","Bakker"}) },
            { CrewSpecies.Vulcan, new NamePool(new[]{"T'Vren","Solek","Sevan","T'Mira","Valik","T'Sora","Surel","Tavok"}, null) },
            { CrewSpecies.Andorian, new NamePool(new[]{"Thessa","Vrelan","Shaen","Kalov","Ressa","Taavik"}, new[]{"ch'Veth","th'Rora","zh'Lian","ch'Tenn"}) },
            { CrewSpecies.Tellarite, new NamePool(new[]{"Grelk","Brogan","Murza","Volk","Hosha","Drenk"}, new[]{"Gorsh","Thrask","Bulv","Krenn"}) },
            { CrewSpecies.Betazoid, new NamePool(new[]{"Lyris","Dalen","Maris","Teren","Silva","Orrin"}, new[]{"Roh","Vael","Tamir","Sevrin"}) },
            { CrewSpecies.Bolian, new NamePool(new[]{"Brex","Ovak","Lenn","Zarro","Mirek","Tola"}, new[]{"Dorn","Vasik","Prell","Ket"}) },
            { CrewSpecies.Denobulan, new NamePool(new[]{"Ph'lara","Velm","Tirri","Ossim","Kavu","Neeli"}, new[]{"Moruun","Teshk","Vell","Quaan"}) },
            { CrewSpecies.Trill, new NamePool(new[]{"Kerrin","Alyth","Vessa","Torin","Nalia","Brevik"}, new[]{"Tavar","Ellis","Marn","Soren"}) },
        };

        /// <summary>
        /// Matched against the first word of a name in IsFemale; names in neither set fall back to
        /// the voice seed.
        /// </summary>
        static readonly HashSet<string> Female = new HashSet<string>
        { "Amara","Lena","Sora","Priya","Nadia","Elena","Ingrid","Mei","Zainab","T'Vren","T'Mira","T'Sora","Thessa","Shaen","Ressa","Murza","Hosha","Lyris","Maris","Silva","Tola","Ph'lara","Tirri","Neeli","Alyth","Vessa","Nalia" };
        static readonly HashSet<string> Male = new HashSet<string>
        { "Mateo","Jonas","Kofi","Tariq","Diego","Oskar","Luca","Solek","Sevan","Valik","Surel","Tavok","Vrelan","Kalov","Taavik","Grelk","Brogan","Volk","Drenk","Dalen","Teren","Orrin","Brex","Ovak","Lenn","Zarro","Mirek","Velm","Ossim","Kavu","Kerrin","Torin","Brevik" };

        /// <summary>
        /// Box-Muller transform: u1 is taken as 1 - NextDouble so it lies in (0,1] and Log never
        /// receives zero.
        /// </summary>
        static float Gauss(Random r, float mean, float sd)
        {
            double u1 = 1.0 - r.NextDouble(), u2 = r.NextDouble();
            double z = System.Math.Sqrt(-2.0 * System.Math.Log(u1)) * System.Math.Cos(2 * System.Math.PI * u2);
            return mean + (float)z * sd;
        }
        /// <summary>
        /// Rounds, then clamps into [lo, hi]; e.g. mean 72, sd 12 and z = 2.5 give 102, which
        /// clamps to 98.
        /// </summary>
        static int GaussInt(Random r, float mean, float sd, int lo, int hi) => Math.Max(lo, Math.Min(hi, (int)Math.Round(Gauss(r, mean, sd))));

        static CrewSpecies PickSpecies(Random r)
        {
            // Cumulative bands out of 100: Human 55, Vulcan 10, Andorian 9, Tellarite 6, Betazoid
            // 6, Bolian 5, Denobulan 5, Trill 4.
            int d = r.Next(100);
            if (d < 55) return CrewSpecies.Human;
            if (d < 65) return CrewSpecies.Vulcan;
            if (d < 74) return CrewSpecies.Andorian;
            if (d < 80) return CrewSpecies.Tellarite;
            if (d < 86) return CrewSpecies.Betazoid;
            if (d < 91) return CrewSpecies.Bolian;
            if (d < 96) return CrewSpecies.Denobulan;
            return CrewSpecies.Trill;
        }

        /// <summary>Gender from given name (deterministic; unlisted names fall back to the voice seed).</summary>
        public static bool IsFemale(CrewMember c)
        {
            if (c == null || string.IsNullOrEmpty(c.name)) return false;
            // Trimmed first word, so "T'Vren Solek" is looked up as "T'Vren".
            var first = c.name.Trim().Split(' ')[0];
            if (Female.Contains(first)) return true;
            if (Male.Contains(first)) return false;
            // The low bit of voiceSeed decides unlisted names.
            return (c.voiceSeed & 1) == 1;
        }
        public static string RandomName(Random r, CrewSpecies sp)
        {
            var pool = Pools[sp];
            string f = pool.first[r.Next(pool.first.Length)];
            // Species with surnames use two draws and Vulcans one, which shifts every later draw
            // in the stream.
            return pool.last == null ? f : f + " " + pool.last[r.Next(pool.last.Length)];
        }
        static string PickRank(Random r, CrewStation st, CrewShift sh)
        {
            // Command, and Nurse on Alpha, consume no random number, while every other branch uses
            // one, so the station mix affects the draws that follow.
            if (st == CrewStation.Command) return sh == CrewShift.Alpha ? "Cmdr." : "Lt. Cdr.";
            if (st == CrewStation.Nurse) return sh == CrewShift.Alpha ? "Lt. JG" : (r.Next(2) != 0 ? "Lt. JG" : "Ens.");
            switch (sh)
            {
                case CrewShift.Alpha: return r.Next(2) != 0 ? "Lt. Cdr." : "Lt.";
                case CrewShift.Relief: return r.Next(2) != 0 ? "Lt. JG" : "Ens.";
                default: return r.Next(2) != 0 ? "Lt. JG" : "Lt.";
            }
        }

        public static CrewMember Generate(Random r, CrewStation st, CrewShift sh, int index)
        {
            var c = new CrewMember();
            c.id = "c" + index;
            c.species = PickSpecies(r);
            c.name = RandomName(r, c.species);
            c.station = st;
            c.shift = sh;
            c.rank = PickRank(r, st, sh);
            // Base competence by shift: Alpha 72, Beta 62, Gamma 58, and 54 for any other shift
            // such as Relief.
            float baseComp = sh == CrewShift.Alpha ? 72f : (sh == CrewShift.Gamma ? 58f : (sh == CrewShift.Beta ? 62f : 54f));
            c.competence = GaussInt(r, baseComp, 12f, 20, 98);
            c.composure = GaussInt(r, 60f, 18f, 15, 98);
            c.initiative = GaussInt(r, 55f, 20f, 10, 98);
            // Assumes eight trait values numbered 0 to 7.
            c.traitA = (CrewTrait)r.Next(8);
            // Rerolls until traitB differs from traitA; each try succeeds with chance 7 in 8.
            do { c.traitB = (CrewTrait)r.Next(8); } while (c.traitB == c.traitA);
            c.morale = GaussInt(r, 62f, 10f, 30, 90);
            c.fatigue = GaussInt(r, 15f, 8f, 0, 40);
            c.status = CrewStatus.OffShift;
            // The voice and model seeds are drawn last, so changes to earlier draws alter them as
            // well.
            c.voiceSeed = r.Next();
            c.modelSeed = r.Next();
            return c;
        }

        /// <summary>One crew member per station and shift, deterministic from seed.</summary>
        public static List<CrewMember> BuildRoster(int seed)
        {
            // One Random feeds generation and relationships in a fixed order, so reordering either
            // loop changes the whole roster for the same seed.
            var r = new Random(seed);
            var roster = new List<CrewMember>();
            int idx = 0;
            foreach (CrewStation st in Enum.GetValues(typeof(CrewStation)))
                for (int sh = 0; sh < 4; sh++)
                    roster.Add(Generate(r, st, (CrewShift)sh, idx++));
            // Relationships with shift-mates and others (up to 3 started per crew).
            for (int i = 0; i < roster.Count; i++)
            {
                var c = roster[i];
                // Each member gets at most 50 attempts; self picks, failed shift-mate searches and
                // existing links all use one up without lowering target.
                int target = 3;
                int guard = 0;
                while (target > 0 && guard++ < 50)
                {
                    // Half of the picks are uniform over the roster and half look for someone on
                    // the same shift.
                    CrewMember other = r.Next(2) == 0 ? roster[r.Next(roster.Count)] : PickShiftMate(r, roster, c);
                    if (other == null || other == c || HasRelation(c, other.id)) continue;
                    // Mean 12 and sd 35, clamped to [-80, 90]; the reverse link adds jitter from
                    // -10 to 10, so 85 could become 95 on the other side.
                    int v = GaussInt(r, 12f, 35f, -80, 90);
                    AddRelation(c, other.id, v);
                    AddRelation(other, c.id, v + r.Next(-10, 11));
                    target--;
                }
            }
            return roster;
        }

        /// <summary>Ensure the roster has a Medical Officer and a nurse for every shift.
        /// Returns true if it added anyone.</summary>
        public static bool AddMissingMedical(CrewSave save)
        {
            bool added = false;
            // Offsetting the seed by 77 gives a stream apart from BuildRoster's, and the same save
            // always gets the same additions.
            var r = new Random(save.seed + 77);
            foreach (var st in new[] { CrewStation.Medical, CrewStation.Nurse })
                for (int sh = 0; sh < 4; sh++)
                {
                    bool have = false;
                    for (int i = 0; i < save.roster.Count; i++)
                        if (save.roster[i].station == st && (int)save.roster[i].shift == sh && !save.roster[i].retired && !save.roster[i].isReserve) { have = true; break; }
                    if (have) continue;
                    // The ids continue from nextCrewId, which is advanced so later additions stay
                    // unique.
                    var c = Generate(r, st, (CrewShift)sh, save.nextCrewId++);
                    save.roster.Add(c);
                    // Up to two attempts, made only when the roster has more than three members;
                    // skipped attempts are not retried.
                    for (int k = 0; k < 2 && save.roster.Count > 3; k++)
                    {
                        // Count - 1 leaves out the last index, where the new member was just
                        // added.
                        var o = save.roster[r.Next(save.roster.Count - 1)];
                        if (o == c || HasRelation(c, o.id)) continue;
                        int v = GaussInt(r, 12f, 35f, -80, 90);
                        AddRelation(c, o.id, v);
                        AddRelation(o, c.id, v + r.Next(-10, 11));
                    }
                    added = true;
                }
            return added;
        }

        /// <summary>
        /// Tries 20 random picks and returns null if none shares c's shift; BuildRoster treats null
        /// as a failed attempt.
        /// </summary>
        static CrewMember PickShiftMate(Random r, List<CrewMember> roster, CrewMember c)
        {
            for (int i = 0; i < 20; i++)
            {
                var o = roster[r.Next(roster.Count)];
                if (o != c && o.shift == c.shift) return o;
            }
            return null;
        }
        static bool HasRelation(CrewMember c, string otherId)
        {
            // A linear scan by id over the member's relations.
            for (int i = 0; i < c.relations.Count; i++)
                if (c.relations[i].otherId == otherId) return true;
            return false;
        }
        static void AddRelation(CrewMember c, string otherId, int v)
        {
            // A second link to the same id is ignored, and values are clamped into [-100, 100].
            if (HasRelation(c, otherId)) return;
            c.relations.Add(new CrewRelation { otherId = otherId, value = Math.Max(-100, Math.Min(100, v)) });
        }
    }
}
