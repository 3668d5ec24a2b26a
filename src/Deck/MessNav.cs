/*
 * Builds a walkability grid over a fixed rectangle of the mess transform's local floor once, at
 * construction, by testing a body-sized capsule at each cell centre, then answers queries against
 * that snapshot. Positions are local Vector2s whose x maps to local x and whose y maps to local z.
 * Path snaps both ends to clear cells with NearestFree, runs 8-way A* and thins the result with
 * Clear. Length totals a returned path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Deck {
  // Grid A* over the mess hall floor with capsule checks so paths route around tables and
  // chairs. Quarter-metre cells - indoor traffic is meters.
  public class MessNav {
    public const float Cell = 0.25f, MinX = 0f, MaxX = 13.5f, MinZ = -11f, MaxZ = 11f;
    const float Radius = .28f;   // body: chair backs stay clear
    readonly int nx, nz;
    readonly bool[] free;
    readonly Transform mess;

    public MessNav(Transform mess) {
      this.mess = mess;
      // Gives 54 columns by 88 rows, so 4752 cells.
      nx = Mathf.CeilToInt((MaxX - MinX) / Cell); nz = Mathf.CeilToInt((MaxZ - MinZ) / Cell);
      free = new bool[nx * nz];
      // Flushes pending transform changes so the capsule checks see colliders where they currently
      // stand.
      Physics.SyncTransforms();
      for (var j = 0; j < nz; j++)
        for (var i = 0; i < nx; i++) {
          var c = mess.TransformPoint(new Vector3(MinX + (i + .5f) * Cell, 0f, MinZ + (j + .5f) * Cell));
          // The capsule spans .35 to 1.5 above the cell centre with radius .28, so its lowest
          // point sits .07 up and a floor at height zero does not block it. It checks all layers
          // and ignores triggers.
          free[j * nx + i] = !Physics.CheckCapsule(c + Vector3.up * .35f, c + Vector3.up * 1.5f, Radius, -1, QueryTriggerInteraction.Ignore);
        }
    }

    public int FreeCells { get { var n = 0; for (var i = 0; i < free.Length; i++) if (free[i]) n++; return n; } }

    bool Locate(Vector2 p, out int i, out int j) {
      // Indices are written even when the point is outside; for example, (1.3, -10.9) gives i=5,
      // j=0.
      i = Mathf.FloorToInt((p.x - MinX) / Cell); j = Mathf.FloorToInt((p.y - MinZ) / Cell);
      return i >= 0 && j >= 0 && i < nx && j < nz;
    }
    Vector2 Center(int i, int j) => new Vector2(MinX + (i + .5f) * Cell, MinZ + (j + .5f) * Cell);
    public bool IsFree(Vector2 p) => Locate(p, out var i, out var j) && free[j * nx + i];

    // Nearest clear cell, local-best then stop: push-back is for little mistakes, not for moving.
    public Vector2 NearestFree(Vector2 p, float maxRadius = 3f) {
      if (IsFree(p)) return p;
      // Outside the grid, clamping starts the search from the nearest edge cell.
      if (!Locate(p, out var ci, out var cj)) { ci = Mathf.Clamp(ci, 0, nx - 1); cj = Mathf.Clamp(cj, 0, nz - 1); }
      var maxR = Mathf.CeilToInt(maxRadius / Cell);
      var best = float.MaxValue; Vector2 bp = p;
      // Searches square rings of growing radius; the default 3 m allows up to 12 rings.
      for (var r = 1; r <= maxR; r++) {
        for (var dj = -r; dj <= r; dj++)
          for (var di = -r; di <= r; di++) {
            // Keeps only the ring's outline, since inner cells were already tested.
            if (Mathf.Abs(di) != r && Mathf.Abs(dj) != r) continue;
            var i = ci + di; var j = cj + dj; if (i < 0 || j < 0 || i >= nx || j >= nz || !free[j * nx + i]) continue;
            var d = (Center(i, j) - p).sqrMagnitude; if (d < best) { best = d; bp = Center(i, j); }
          }
        // Ring 2 is always searched before stopping, because it can hold a cell nearer by true
        // distance. If nothing is found, p is returned unchanged.
        if (best < float.MaxValue && r >= 2) break;
      }
      return bp;
    }

    // May two points be joined by a straight line without clipping anything?
    public bool Clear(Vector2 a, Vector2 b) {
      // Samples every 0.1 m, so a 1 m segment gets 11 tests, ends included.
      var n = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / (Cell * .4f)));
      for (var i = 0; i <= n; i++) if (!IsFree(Vector2.Lerp(a, b, i / (float)n))) return false;
      return true;
    }

    // 8-way A*, cells straight-free and cuts free on both sides (no clipping past the edges).
    public List<Vector2> Path(Vector2 a, Vector2 b) {
      var s = NearestFree(a, 1.5f); var g = NearestFree(b);
      if (!Locate(s, out var si, out var sj) || !Locate(g, out var gi, out var gj) || !free[sj * nx + si] || !free[gj * nx + gi]) return null;
      // When both ends share a cell, the result is a single point.
      if (si == gi && sj == gj) return new List<Vector2> { g };
      var N = nx * nz; var gC = new float[N]; var from = new int[N]; var closed = new bool[N];
      for (var i = 0; i < N; i++) { gC[i] = float.MaxValue; from[i] = -1; }
      var open = new List<int>();
      var start = sj * nx + si; var goal = gj * nx + gi;
      gC[start] = 0f; open.Add(start);
      while (open.Count > 0) {
        var bi = 0; var bf = float.MaxValue;
        // Picks the lowest f by a linear scan; a cell may be queued more than once, and later
        // copies are skipped as closed.
        for (var k = 0; k < open.Count; k++) { var c = open[k]; var f = gC[c] + H(c, gi, gj); if (f < bf) { bf = f; bi = k; } }
        var cur = open[bi]; open[bi] = open[open.Count - 1]; open.RemoveAt(open.Count - 1);
        if (cur == goal) break;
        if (closed[cur]) continue;
        closed[cur] = true;
        var cx = cur % nx; var cz = cur / nx;
        for (var d = 0; d < 8; d++) {
          var x = cx + DX[d]; var z = cz + DZ[d]; if (x < 0 || z < 0 || x >= nx || z >= nz) continue;
          var n = z * nx + x; if (!free[n] || closed[n]) continue;
          // A diagonal step also needs both side cells free, so paths never cut corners.
          if (d >= 4 && (!free[cz * nx + x] || !free[z * nx + cx])) continue;
          var t = gC[cur] + (d < 4 ? 1f : 1.4142f);
          if (t < gC[n]) { gC[n] = t; from[n] = cur; open.Add(n); }
        }
      }
      if (from[goal] < 0) return null;
      var legal = new List<Vector2>();
      for (var c = goal; c >= 0; c = from[c]) legal.Add(Center(c % nx, c / nx));
      // The exact snapped start replaces its cell centre; the last point stays the goal cell's
      // centre.
      legal.Reverse(); legal[0] = s;
      // String-pull: drop interior cells visible in a straight line, so motion stays smooth.
      var list = new List<Vector2>();
      int k0 = 0;
      // From each anchor, looks for the farthest later point in clear view. The output leaves out
      // the start.
      while (k0 < legal.Count - 1) { int k1 = k0 + 1; for (int k2 = legal.Count - 1; k2 > k0 + 1; k2--) if (Clear(legal[k0], legal[k2])) { k1 = k2; break; } list.Add(legal[k1]); k0 = k1; }
      return list;
    }
    /// <summary>
    /// Octile distance: with dx=3 and dz=1 it gives 4 - .5858 = 3.4142.
    /// </summary>
    float H(int c, int gi, int gj) { var dx = Mathf.Abs(c % nx - gi); var dz = Mathf.Abs(c / nx - gj); return dx + dz - .5858f * Mathf.Min(dx, dz); }

    public static float Length(Vector2 from, List<Vector2> path) {
      // An unreachable path counts as infinitely long, so it loses any comparison.
      if (path == null) return float.MaxValue;
      var d = 0f; var p = from;
      for (var i = 0; i < path.Count; i++) { d += (path[i] - p).magnitude; p = path[i]; }
      return d;
    }

    /// <summary>
    /// The first four entries are straight steps and the last four are diagonals, as the d&lt;4
    /// test expects.
    /// </summary>
    static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
    static readonly int[] DZ = { 0, 0, 1, -1, 1, -1, 1, -1 };
  }
}
