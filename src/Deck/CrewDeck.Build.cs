using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Enterprise.Deck
{
    public partial class CrewDeck
    {
        // The corridor and its lobbies, the cabins with their quarters, a lift at each lobby end
        // (the aft one is where rides to this deck arrive), the reflection probes, and the deck's
        // frame-rate log (DeckPerf) and post effects (DeckPostFx).
        void Build()
        {
            List<CorridorBuilder.ProbeSpec> specs = CorridorBuilder.Build(Root);
            Dictionary<string, CabinView> views = CabinBuilder.BuildAll(Root);
            gameObject.AddComponent<Quarters>().Init(views);

            Turbolift.BuildLift(Root, "Lift_Aft", new Vector3(0f, 0f, -LobbyDepth), 180f,
                                LobbyHalf, Height, true, LiftDest.CrewDeck);
            Turbolift.BuildLift(Root, "Lift_Fore", new Vector3(0f, 0f, CorridorLength + LobbyDepth), 0f,
                                LobbyHalf, Height, false, LiftDest.CrewDeck);

            var probes = new List<ReflectionProbe>();
            foreach (var s in specs)
            {
                var go = new GameObject("Probe");
                go.transform.SetParent(Root, false);
                go.transform.localPosition = s.pos;
                var rp = go.AddComponent<ReflectionProbe>();
                rp.mode = ReflectionProbeMode.Realtime;
                rp.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
                rp.size = s.size;
                probes.Add(rp);
            }
            StartCoroutine(RenderProbes(probes));
            gameObject.AddComponent<DeckPerf>();
            gameObject.AddComponent<DeckPostFx>();

            Debug.Log("[Deck] Crew deck built: " + views.Count + " cabins along " + CorridorLength.ToString("0.0")
                      + " m, lifts at both lobbies.");
        }
    }
}
