using System;
using UnityEngine;

namespace Enterprise.Update
{
    [Serializable]
    internal class BuildInfoData
    {
        public int build = 1;
        public string version = "0.1.0";
    }

    /// <summary>
    /// The build number frozen into this copy, read from the BuildInfo resource,
    /// so an exported game knows which version it is.
    /// </summary>
    public static class BuildInfo
    {
        private static BuildInfoData data;

        private static BuildInfoData D
        {
            get
            {
                // Loaded once and cached for the rest of the run.
                if (data != null) return data;
                data = new BuildInfoData();
                var t = Resources.Load<TextAsset>("BuildInfo");
                if (t != null)
                {
                    // A partial or broken file keeps the defaults for missing fields, build 1 and
                    // version 0.1.0.
                    try { JsonUtility.FromJsonOverwrite(t.text, data); }
                    catch (Exception e) { Debug.LogWarning("[Update] BuildInfo.json is not valid: " + e.Message); }
                }
                return data;
            }
        }

        public static int    Number  => D.build;
        public static string Version => D.version;
        public static string Label   => "Build " + D.build;
    }
}
