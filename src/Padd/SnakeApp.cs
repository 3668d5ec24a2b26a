/*
 * Runs a snake game on a 17 by 22 board and draws it into one small texture on every tick. Build
 * makes the texture and the UI, loads the best score from PlayerPrefs and sets up a game that
 * waits for the first direction key. Each Tick queues turns, handles restarts, advances the board
 * on a fixed-interval accumulator through Step, rewrites the info line and repaints. Step is the
 * only place that moves the snake, eats food, ends the game and saves a new best. The body list,
 * direction, food cell and the alive and started flags are shared across all of these.
 */
using System.Collections.Generic;
using Enterprise.Missions;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Padd
{
    /// <summary>
    /// Snake on a 17x22 grid drawn into a nearest-filtered texture.
    ///
    /// The texture is allocated ONCE and repainted in place.
    /// </summary>
    public class SnakeApp : PaddApp
    {
        public override string Id { get { return "snake"; } }
        public override string Title { get { return "Snake"; } }
        public override string Code { get { return "09-I"; } }
        public override Color Tint { get { return UiKit.Green; } }
        public override bool Tall { get { return true; } }

        private const int Cols = 17;
        private const int Rows = 22;
        private const string BestKey = "padd_snake_best";

        private Texture2D tex;
        private Text info;
        private UiBtn newBtn;

        /// <summary>
        /// Each element is a board cell, index 0 the head, last element the tail; Step and Draw
        /// both rely on this order.
        /// </summary>
        private readonly List<Vector2Int> body = new List<Vector2Int>();   // head first
        private readonly Queue<int> dirQueue = new Queue<int>();
        private int dir = 2;   // 1=up 2=right 3=down 4=left; board space, y grows upward
        private Vector2Int food;
        private float timer;
        private int score, best;
        private bool alive;
        private bool started;

        protected override void Build()
        {
            tex = new Texture2D(Cols, Rows, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;

            RawImage img = UiKit.Rect(Root, "Board", 0, 0, AreaW, 616).gameObject.AddComponent<RawImage>();
            img.texture = tex;
            img.raycastTarget = false;

            info = UiKit.Txt(Root, "Info", 0, 624, AreaW, 56, 19, UiKit.Light, TextAnchor.UpperLeft);
            newBtn = UiKit.Btn(Root, "New", 0, 684, AreaW, 50, "NEW GAME", 22);
            newBtn.label.alignment = TextAnchor.MiddleCenter;

            best = PlayerPrefs.GetInt(BestKey, 0);
            NewGame();
            // NewGame leaves started unchanged, so clearing it here keeps the snake still until a
            // direction key is pressed.
            started = false;
        }

        public override void OnOpen()
        {
            // A live game survives closing and reopening but is paused again; a finished game is
            // replaced by a fresh one.
            if (!alive) NewGame();
            started = false;
        }

        private void NewGame()
        {
            body.Clear();
            dirQueue.Clear();
            // Three segments in a row, head at (8,11) facing right, roughly central on the 17 by
            // 22 board.
            body.Add(new Vector2Int(8, 11));
            body.Add(new Vector2Int(7, 11));
            body.Add(new Vector2Int(6, 11));
            dir = 2;
            score = 0;
            alive = true;
            timer = 0f;
            PlaceFood();
            Draw();
        }

        private void PlaceFood()
        {
            // If all 500 random cells land on the body, food keeps its previous cell.
            for (int tries = 0; tries < 500; tries++)
            {
                Vector2Int c = new Vector2Int(Random.Range(0, Cols), Random.Range(0, Rows));
                if (!body.Contains(c))
                {
                    food = c;
                    return;
                }
            }
        }

        public override void Tick(PaddFrame f)
        {
            // Turns are queued rather than applied at once, so two quick turns between board
            // steps do not overwrite each other. Each one is checked in Step() against the
            // direction in effect when it comes up; up to three may wait in the queue.
            int want = PadInput.DirPressed;
            if (want != 0)
            {
                started = true;
                if (dirQueue.Count < 3) dirQueue.Enqueue(want);
            }

            // After death either Enter or the button restarts; while alive only the button does,
            // so Enter cannot wipe a running game. NewGame also empties the turn queue, dropping
            // any turn pressed in the same frame.
            if (!alive && (f.enter || (f.click && UiKit.Hot(newBtn, f.mouse))))
            {
                NewGame();
                started = false;
            }
            else if (f.click && UiKit.Hot(newBtn, f.mouse))
            {
                NewGame();
                started = false;
            }

            UiKit.Paint(newBtn, f.mouse, false);

            if (alive && started)
            {
                timer += f.dt;
                // Step interval in seconds: 0.14 at score 0, 0.002 shorter per point, reaching the
                // 0.05 floor at score 45; score 20 gives 0.10.
                float step = Mathf.Max(0.05f, 0.14f - score * 0.002f);
                // A long frame runs several steps to catch up, but stops as soon as a step kills
                // the snake.
                while (timer >= step && alive)
                {
                    timer -= step;
                    Step();
                }
            }

            info.text = UiKit.H("SNAKE") + "   Score " + score + "   Best " + best + "\n" +
                        (!alive ? "<color=#FF8A8A>Game over.</color> Enter or NEW GAME."
                                : (started ? UiKit.Dm("Ship time keeps running.") : UiKit.Dm("Arrow keys or WASD to start.")));
            Draw();
        }

        private void Step()
        {
            // consume queued turns, skipping any that would reverse or repeat the current direction
            while (dirQueue.Count > 0)
            {
                int t = dirQueue.Dequeue();
                bool reverse = (t == 1 && dir == 3) || (t == 3 && dir == 1) || (t == 2 && dir == 4) || (t == 4 && dir == 2);
                // Only one accepted turn is applied per step; rejected ones are thrown away.
                // Moving right with [up, left] queued, up is taken now and left on the next step,
                // where it is no longer a reverse.
                if (!reverse && t != dir) { dir = t; break; }
            }
            // Vector2Int is a struct, so this is a copy and body[0] stays unchanged until the
            // insert below.
            Vector2Int head = body[0];
            if (dir == 1) head.y += 1;
            else if (dir == 3) head.y -= 1;
            else if (dir == 2) head.x += 1;
            else head.x -= 1;

            bool eat = head == food;
            // For a length-3 snake not eating, only indices 0 and 1 are checked, so moving into
            // the cell the tail is leaving this step is allowed.
            int checkLen = eat ? body.Count : body.Count - 1;   // tail moves away unless we grow
            bool dead = head.x < 0 || head.y < 0 || head.x >= Cols || head.y >= Rows;
            for (int i = 0; i < checkLen && !dead; i++)
                if (body[i] == head) dead = true;

            if (dead)
            {
                alive = false;
                if (score > best)
                {
                    best = score;
                    PlayerPrefs.SetInt(BestKey, best);
                    PlayerPrefs.Save();
                }
                // On death the body is not moved, so the last drawn frame shows the snake just
                // before the fatal move.
                return;
            }

            // The new head is added at the front; without food the tail is dropped so length stays
            // the same, with food it is kept and the snake grows by one.
            body.Insert(0, head);
            if (eat)
            {
                score++;
                PlaceFood();
            }
            else
                body.RemoveAt(body.Count - 1);
        }

        /// <summary>
        /// Repaints the single board texture in place with SetPixels32, which uploads the whole
        /// buffer in one call.
        /// </summary>
        private void Draw()
        {
            Color32 dark = new Color32(8, 7, 5, 255);
            Color32 dark2 = new Color32(18, 14, 8, 255);
            Color32 head = new Color32(245, 200, 90, 255);
            Color32 seg = new Color32(240, 158, 64, 255);
            Color32 foodCol = new Color32(115, 210, 205, 255);

            // One entry per cell at index y * Cols + x; SetPixels32 fills from the bottom row up,
            // which matches board y growing upward.
            Color32[] px = new Color32[Cols * Rows];
            for (int y = 0; y < Rows; y++)
                for (int x = 0; x < Cols; x++)
                    px[y * Cols + x] = ((x + y) % 2 == 0) ? dark : dark2;

            // paint the body tail first and head last so the head always reads on top
            for (int i = body.Count - 1; i >= 0; i--)
            {
                Vector2Int c = body[i];
                if (c.x < 0 || c.y < 0 || c.x >= Cols || c.y >= Rows) continue;
                px[c.y * Cols + c.x] = (i == 0) ? head : seg;
            }
            if (food.x >= 0 && food.x < Cols && food.y >= 0 && food.y < Rows)
                px[food.y * Cols + food.x] = foodCol;

            tex.SetPixels32(px);
            // Uploads the buffer to the GPU without generating mipmaps; the texture was created
            // without any.
            tex.Apply(false);
        }
    }
}
