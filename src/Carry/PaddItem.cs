using UnityEngine;

namespace Enterprise.Carry
{
    /// <summary>
    /// The PADD in the hand. Raising it opens the PADD host.
    /// </summary>
    public class PaddItem : CarryItem
    {
        /// <summary>
        /// Consumables excludes this id, so a PADD is never treated as food.
        /// </summary>
        public const string Id = "padd";

        public string startApp;

        Material screen;

        public override void OnRaisedChanged(bool raised)
        {
            base.OnRaisedChanged(raised);

            var host = Padd.PaddHost.Instance;
            // With no host the PADD cannot stay raised, so the raised state is reset.
            if (host == null) { State.raised = false; return; }

            if (raised)
            {
                // If the host refuses to open, raising is undone so state matches the screen.
                if (!host.OpenForItem(this)) State.raised = false;
            }
            else
            {
                host.Close();
            }
        }

        public void Setup(Material screenMat)
        {
            screen = screenMat;

            // One collider, used both raised and lowered.
            var col = gameObject.AddComponent<BoxCollider>();
            // Flat box matching the tablet, in metres.
            col.size = new Vector3(Padd.PaddModel.W, 0.02f, Padd.PaddModel.L);

            Setup(Id, "PADD", CarryGrip.OneHand, col);
        }

        void Update()
        {
            if (screen == null) return;

            // Raised glows, held glows gently, and anything needing attention
            // pulses.
            float glow = Raised ? 0.5f : IsHeld ? 0.12f : 0f;
            var host = Padd.PaddHost.Instance;
            if (host != null && host.AnyAttention())
                glow = Mathf.Max(glow, 0.5f + 0.5f * Mathf.Sin(Time.time * 4f));

            // Scaled by 2.5, so a raised PADD gives 1.25 times the base blue.
            screen.SetColor("_EmissionColor", new Color(0.25f, 0.55f, 1f) * (glow * 2.5f));
        }
    }
}
