using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Enterprise.Deck
{
    // Finishes the picture a little: a soft bloom off the bright parts for every
    // camera, and ACES tone mapping in a second global volume above it that is
    // only enabled while the camera is on the deck.
    //
    // The main camera's post-processing flag is raised if it was off, and
    // lowered again on destroy only if this object raised it.
    public class DeckPostFx : MonoBehaviour
    {
        Volume bloomVolume, toneVolume;
        Camera cam;
        UniversalAdditionalCameraData data;
        bool weSwitchedOn;
        float timer;

        // Bloom alone, for every camera.
        public static VolumeProfile MakeBloomProfile()
        {
            VolumeProfile p = ScriptableObject.CreateInstance<VolumeProfile>();
            p.name = "ShipBloom";
            Bloom bloom = p.Add<UnityEngine.Rendering.Universal.Bloom>(true);
            // Only values above 1.0 bloom, such as the 1.5 times emission of glow materials.
            bloom.threshold.Override(1.0f);
            bloom.intensity.Override(0.5f);
            bloom.scatter.Override(0.6f);
            return p;
        }

        // Bloom and ACES tone mapping in one profile.
        public static VolumeProfile MakeProfile()
        {
            VolumeProfile p = MakeBloomProfile();
            p.name = "DeckPostFx";
            p.Add<Tonemapping>(true).mode.Override(TonemappingMode.ACES);
            return p;
        }

        // ACES tone mapping alone, for the deck-only volume.
        static VolumeProfile ToneProfile()
        {
            VolumeProfile p = ScriptableObject.CreateInstance<VolumeProfile>();
            p.name = "DeckTone";
            p.Add<Tonemapping>(true).mode.Override(TonemappingMode.ACES);
            return p;
        }

        void Awake()
        {
            bloomVolume = gameObject.AddComponent<Volume>();
            bloomVolume.isGlobal = true;
            // The tone volume sits at priority 51, above bloom at 50, so its tone mapping takes
            // effect while it is enabled.
            bloomVolume.priority = 50f;
            bloomVolume.weight = 1f;
            bloomVolume.sharedProfile = MakeBloomProfile();
            bloomVolume.enabled = true;
            toneVolume = gameObject.AddComponent<Volume>();
            toneVolume.isGlobal = true;
            toneVolume.priority = 51f;
            toneVolume.weight = 1f;
            toneVolume.sharedProfile = ToneProfile();
            // Off until Update finds the camera on the deck.
            toneVolume.enabled = false;
        }

        void Update()
        {
            timer -= Time.unscaledDeltaTime;
            if (timer > 0f) return;
            timer = 0.25f;
            if (!cam)
            {
                cam = Camera.main;
                // The camera data is cached with the camera and fetched again only when the camera
                // is lost.
                data = cam ? cam.GetUniversalAdditionalCameraData() : null;
            }
            bool onDeck = cam && CrewDeck.IsOnDeck(cam.transform.position);
            if (toneVolume.enabled != onDeck) toneVolume.enabled = onDeck;
            // Without URP camera data the flag cannot be touched, but the tone volume is still
            // kept in step above.
            if (data == null) return;
            // remember whether this object raised the flag, so only then is it
            // lowered again
            if (!data.renderPostProcessing)
            {
                data.renderPostProcessing = true;
                weSwitchedOn = true;
            }
        }

        void OnDestroy()
        {
            // The flag is restored only if this object raised it, so a camera that had
            // post-processing on keeps it.
            if (weSwitchedOn && data != null) data.renderPostProcessing = false;
            // Both profiles were made with CreateInstance at runtime and belong to this object, so
            // they are destroyed with it.
            if (bloomVolume && bloomVolume.sharedProfile)
                Destroy(bloomVolume.sharedProfile);
            if (toneVolume && toneVolume.sharedProfile)
                Destroy(toneVolume.sharedProfile);
        }
    }
}
