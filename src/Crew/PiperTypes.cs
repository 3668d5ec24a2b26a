using System;
using System.Collections.Generic;

namespace Enterprise.Crew
{
    /// <summary>One voice model found in StreamingAssets/Piper/voices.</summary>
    public class PiperVoiceInfo
    {
        public string name;
        public string modelPath;
        /// <summary>Speakers in the model, from its .onnx.json; 1 when it does not say.</summary>
        public int speakers = 1;
        /// <summary>Speaker ids listed as male or female in voice_genders.json.</summary>
        public List<int> male = new List<int>();
        public List<int> female = new List<int>();
    }

    /// <summary>One line to synthesise; done is set by the worker thread when it finishes.</summary>
    public class PiperJob
    {
        public string text;
        public PiperVoiceInfo voice;
        public int speaker;
        public float lengthScale = 1f;
        public volatile bool done;
        public string error;
        public byte[] wav;
    }

    /// <summary>The part of a voice model's .onnx.json that is read.</summary>
    [Serializable]
    public class PiperConfig
    {
        public int num_speakers;
    }

    /// <summary>voice_genders.json: per voice, which speaker ids sound male or female.</summary>
    [Serializable]
    public class GenderFile
    {
        public Entry[] voices;

        [Serializable]
        public class Entry
        {
            public string name;
            public int[] male;
            public int[] female;
        }
    }
}
