/*
 * Field-only classes marked Serializable so Unity can store them. They hold occupants, cabins,
 * saved state and the small cabin, ring and text messages.
 */
using System.Collections.Generic;
using Enterprise.Ship;
using UnityEngine;

namespace Enterprise.Deck {
  // Serializable data for the in-room mini quests: occupants, cabins, saved state and messages.
  [System.Serializable] public class QOcc {
    public string name;
    public string cabin;
    public int bed;
    public bool manual;
    public int tier, rank;
    public bool temp;
    }
  [System.Serializable] public class QCab { public string id; public bool locked; public bool open; public int lightsOff; }
  /// <summary>
  /// Both lists start empty, never null, so a fresh state can be added to at once.
  /// </summary>
  [System.Serializable] public class QState { public List<QOcc> occ = new List<QOcc>(); public List<QCab> cab = new List<QCab>(); }
  [System.Serializable] class QSave { public List<QOcc> occ = new List<QOcc>(); public List<string> locked = new List<string>(); }
  [System.Serializable] class QCabMsg { public string cabin; public int bit; }
  [System.Serializable] class QRingMsg { public string cabin, text; }
  [System.Serializable] class QTextMsg { public string text; }
}
