using System;
using System.Collections.Generic;
using Enterprise.Ship;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Deck {
  // Small world-space Canvas panel: a dark glass slab with a metal bezel and glow strips
  // centered on the node local origin, one button per line, and a distance gate that only
  // shows the screen while the camera is near.
  public class MiniPanel : MonoBehaviour {
    /// <summary>
    /// Show distance in metres; compared squared to avoid a square root.
    /// </summary>
    const float Near = 7f;
    public const float Gap = 16f;
    readonly List<PanelButton> buttons = new List<PanelButton>();
    float scale, timer, heightUnits;
    int rows;
    GameObject canvasGo;
    Canvas canvas;
    RectTransform root;   // screen geometry in canvas units

    // Canvas proportions: a 400-unit screen, a 62-unit header, 124-unit buttons 16 apart,
    // 22 units of padding.
    public const float CanvasW = 400f;
    public const float Header = 62f, ButtonH = 124f, ButtonW = 340f, Pad = 22f;

    static UnityEngine.Font font;
    static UnityEngine.Font F {
      get { if (font == null) font = Resources.GetBuiltinResource<UnityEngine.Font>("LegacyRuntime.ttf"); return font; }
    }

    // Builds the metal surround, glow strips and a hidden world-space canvas sized for the
    // given rows plus bodyUnits of extra body space.
    public static MiniPanel Create(Transform parent, string name, Vector3 pos, float yaw, float width, string title, int rows, float bodyUnits = 0f) {
      var t = DeckKit.Node(name, parent, pos, yaw);
      var panel = t.gameObject.AddComponent<MiniPanel>();
      panel.rows = rows;
      // World metres per canvas unit; a 0.8 m panel gives 0.002.
      panel.scale = width / CanvasW;
      // Two rows, no body: 62 + 22 + 2 * 140 + 0 + 6 = 370 units tall.
      panel.heightUnits = Header + Pad + rows * (ButtonH + Gap) + bodyUnits + 6f;
      var w = width; var h = panel.heightUnits * panel.scale;
      var metal = DeckKit.Mat(new Color(.30f, .32f, .36f), .6f, .2f);
      var dark = DeckKit.Mat(new Color(.03f, .03f, .04f), .8f, .2f);
      var glow = DeckKit.Glow(SnwStyle.EdgeGlow);
      // Slab sits just behind the canvas plane (at -0.021), bezel and glow strips slightly in
      // front of the slab.
      DeckKit.Box("Slab", t, new Vector3(0f, 0f, -.01f), new Vector3(w + .01f, h + .01f, .02f), dark, false);
      DeckKit.Box("BezelTop", t, new Vector3(0f, h * .5f + .008f, -.016f), new Vector3(w + .03f, .016f, .032f), metal, false);
      DeckKit.Box("BezelBottom", t, new Vector3(0f, -h * .5f - .008f, -.016f), new Vector3(w + .03f, .016f, .032f), metal, false);
      foreach (var sx in new[] { -1f, 1f }) DeckKit.Box("BezelSide", t, new Vector3(sx * (w * .5f + .008f), 0f, -.016f), new Vector3(.016f, h, .032f), metal, false);
      DeckKit.Box("GlowTop", t, new Vector3(0f, h * .5f - .004f, -.022f), new Vector3(w - .012f, .004f, .006f), glow, false);
      DeckKit.Box("GlowBottom", t, new Vector3(0f, -h * .5f + .004f, -.022f), new Vector3(w - .012f, .004f, .006f), glow, false);
      panel.canvasGo = new GameObject("Screen", typeof(RectTransform));
      panel.canvasGo.transform.SetParent(t, false);
      panel.canvasGo.transform.localPosition = new Vector3(0f, 0f, -.021f);
      panel.canvas = panel.canvasGo.AddComponent<Canvas>();
      panel.canvas.renderMode = RenderMode.WorldSpace;
      panel.canvasGo.AddComponent<CanvasScaler>().dynamicPixelsPerUnit = 4f;
      panel.root = (RectTransform)panel.canvasGo.transform;
      panel.root.sizeDelta = new Vector2(CanvasW, panel.heightUnits);
      panel.root.localScale = Vector3.one * panel.scale;
      panel.BuildFrame(title);
      // The canvas starts hidden; Update turns it on once the camera comes near.
      panel.canvasGo.SetActive(false);
      return panel;
    }

    void BuildFrame(string title) {
      var h = heightUnits;
      var glass = SnwStyle.Img(NewRect("Glass", root, Vector2.zero, new Vector2(CanvasW, h)), SnwStyle.SolidSprite, SnwStyle.Glass, true);
      var a = new Color(SnwStyle.Accent.r, SnwStyle.Accent.g, SnwStyle.Accent.b, .30f);
      // Edge lines are inset from the 400-unit width: 392 long, sides at x = ±197.
      SnwStyle.Line(root, "EdgeTop", new Vector2(0, h * .5f - 3), new Vector2(392, 2), a);
      SnwStyle.Line(root, "EdgeBottom", new Vector2(0, -h * .5f + 3), new Vector2(392, 2), a);
      SnwStyle.Line(root, "EdgeLeft", new Vector2(-197, 0), new Vector2(2, h - 8), a);
      SnwStyle.Line(root, "EdgeRight", new Vector2(197, 0), new Vector2(2, h - 8), a);
      foreach (var sx in new[] { -1f, 1f }) foreach (var sy in new[] { -1f, 1f }) {
        SnwStyle.Line(root, "Corner", new Vector2(sx * 176, sy * (h * .5f - 3)), new Vector2(40, 5), SnwStyle.Accent);
        SnwStyle.Line(root, "Corner", new Vector2(sx * 197, sy * (h * .5f - 24)), new Vector2(5, 40), SnwStyle.Accent);
      }
      AddText(title, 28, Color.white, TextAnchor.MiddleCenter, new Vector2(0, h * .5f - 32), new Vector2(CanvasW - 30, 40));
      SnwStyle.Line(root, "Divider", new Vector2(0, h * .5f - Header + 2), new Vector2(350, 2), SnwStyle.LineColor);
    }

    // The vertical centre of the space below the button rows, for panels that carry extra
    // body rows.
    public float BodyCenterY {
      get {
        // Same row maths as AddButton, so the body area begins below the last button.
        var bottomY = heightUnits * .5f - Header - 11 - rows * (ButtonH + Gap);
        var topY = -heightUnits * .5f + 6f;
        return (bottomY + topY) * .5f;
      }
    }

    public float HeightUnits => heightUnits;

    // Other components stamp their own body text over the frame; built with the panel's
    // shared screen font.
    public Text AddText(string s, int size, Color c, TextAnchor anchor, Vector2 pos, Vector2 box) {
      var t = NewRect("Text", root, pos, box).gameObject.AddComponent<Text>();
      t.font = F; t.fontSize = size; t.color = c; t.alignment = anchor;
      t.horizontalOverflow = HorizontalWrapMode.Overflow;
      t.verticalOverflow = VerticalWrapMode.Overflow;
      t.raycastTarget = false; t.text = s;
      return t;
    }

    // A button tile with its label, plus a box collider on the panel node to aim at it.
    public PanelButton AddButton(int index, string text, int fontSize, Func<PanelLook> look, Func<string> dynamicText) {
      // Header is subtracted twice: once for the title band and once more so the first button's
      // centre clears it.
      var yUnits = heightUnits * .5f - Header - 11 - Header - index * (ButtonH + Gap);
      var loc = new Vector2(0, yUnits);
      var size = new Vector2(ButtonW, ButtonH);
      var rt = NewRect("Button", root, loc, size);
      var bg = SnwStyle.Img(rt, SnwStyle.ButtonSprite, SnwStyle.ButtonIdle, true);
      var fill = SnwStyle.AddButtonFill(rt);
      var t = AddText(text, fontSize, SnwStyle.Text, TextAnchor.MiddleCenter, loc, size);
      // Re-parented under the tile, so the label moves with the button and is re-centred on it.
      t.transform.SetParent(rt, false);
      t.rectTransform.anchoredPosition = Vector2.zero;
      // Tight spacing keeps two-line labels together as a centred pair.
      t.lineSpacing = .95f;
      // The collider covers the tile in world units.
      var hit = new GameObject("Hit");
      hit.transform.SetParent(transform, false);
      // Collider sits in front of the canvas (z -0.04) so aim rays reach it first.
      hit.transform.localPosition = new Vector3(loc.x * scale, loc.y * scale, -.04f);
      hit.AddComponent<BoxCollider>().size = new Vector3(size.x * scale, size.y * scale, .05f);
      var b = new PanelButton { rt = rt, bg = bg, fill = fill, label = t, hit = hit, look = look, text = dynamicText };
      buttons.Add(b);
      return b;
    }

    static RectTransform NewRect(string name, Transform parent, Vector2 pos, Vector2 size) {
      var go = new GameObject(name, typeof(RectTransform));
      var rt = (RectTransform)go.transform;
      rt.SetParent(parent, false);
      rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
      rt.anchoredPosition = pos;
      rt.sizeDelta = size;
      return rt;
    }

    void Update() {
      timer -= Time.unscaledDeltaTime;
      if (timer <= 0) {
        // Checks four times a second with a little jitter so many panels do not all test on the
        // same frame.
        timer = .25f + UnityEngine.Random.value * .05f;
        var cam = Camera.main;
        var show = cam != null && (cam.transform.position - transform.position).sqrMagnitude < Near * Near;
        if (show != canvasGo.activeSelf) {
          canvasGo.SetActive(show);
          // The camera is assigned each time the screen appears, in case the main camera changed
          // while hidden.
          if (show) canvas.worldCamera = cam;
        }
      }
      // Hidden panels skip painting, so look and text callbacks run only while visible.
      if (!canvasGo.activeSelf) return;
      for (int i = 0; i < buttons.Count; i++) Paint(buttons[i]);
    }

    // Lit when on, red variants for red looks, highlighted while aimed at; the dynamic
    // label is refreshed only when its text changes.
    static void Paint(PanelButton b) {
      var look = b.look != null ? b.look() : PanelLook.Idle;
      bool on = look == PanelLook.On || look == PanelLook.RedOn, red = look == PanelLook.Red || look == PanelLook.RedOn;
      // Hover is identity of the hit object with the current aim target.
      bool hover = b.hit == DeckPanel.AimedDoor;
      var idle = red ? SnwStyle.RedIdle : SnwStyle.ButtonIdle;
      var hot = red ? SnwStyle.RedHover : SnwStyle.ButtonHover;
      b.bg.color = on ? (red ? SnwStyle.RedHover : SnwStyle.ButtonOn) : (hover ? hot : idle);
      b.fill.color = on ? (red ? SnwStyle.FillRedOn : SnwStyle.FillOn) : (hover ? SnwStyle.FillHover : Color.clear);
      b.label.color = on ? SnwStyle.DarkText : (hover ? Color.white : (red ? new Color(1f, .72f, .68f) : SnwStyle.Text));
      if (b.text != null) {
        // Assigning text only on change avoids rebuilding the label mesh every frame.
        var s = b.text(); if (b.label.text != s) b.label.text = s;
      }
    }
  }
}
