// Stand-in for Unity (UnityEngine): EngineHost, the engine side the Player drives (boot, one frame, quit).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives the engine from the Player side. Boot collects the static, parameterless
    /// [RuntimeInitializeOnLoadMethod] methods of the given assemblies, logging and skipping any
    /// with parameters, and runs them phase by phase in s_BootOrder, logging whatever they throw.
    /// Frame runs one tick: as many fixed steps as fixed time lags behind game time, then Update,
    /// coroutines, LateUpdate, OnGUI and the deferred destroys. Shutdown works only once, guarded
    /// by s_ShutDown, and sends OnApplicationQuit before calling PlayerLoop.DestroyAll.
    /// </summary>
    public static class EngineHost
    {
        /// <summary>Where Application's paths live; set before Boot.</summary>
        public static string DataFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "PlayerData");

        /// <summary>Set by Application.Quit; the Player ends the run after the frame.</summary>
        public static bool QuitRequested { get; set; }

        static bool s_ShutDown;

        static readonly RuntimeInitializeLoadType[] s_BootOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad,
        };

        /// <summary>Runs the game's [RuntimeInitializeOnLoadMethod] methods in Unity's order (there is no scene).</summary>
        public static void Boot(params Assembly[] game)
        {
            var found = new List<(RuntimeInitializeLoadType type, MethodInfo method)>();
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Assembly asm in game ?? Array.Empty<Assembly>())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                {
                    if (t.ContainsGenericParameters) continue;
                    foreach (MethodInfo m in t.GetMethods(flags))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                        if (a == null) continue;
                        if (m.GetParameters().Length != 0 || m.ContainsGenericParameters)
                        {
                            Debug.LogError("RuntimeInitializeOnLoadMethod " + t.FullName + "." + m.Name + " must be static and take no parameters.");
                            continue;
                        }
                        found.Add((a.loadType, m));
                    }
                }
            }
            foreach (RuntimeInitializeLoadType phase in s_BootOrder)
                foreach (var (type, method) in found)
                {
                    if (type != phase) continue;
                    try { method.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        /// <summary>One frame of 1/60 s, in Unity's player-loop order.</summary>
        public static void Frame()
        {
            InputSystem.InputFeed.OnFrameStart();
            Time.BeginFrame();
            PlayerLoop.RunStarts();

            double fdt = Time.fixedDeltaTime;
            while (Time.s_FixedTime + fdt <= Time.s_Time + 1e-9)
            {
                Time.s_FixedTime += fdt;
                Time.s_InFixedStep = true;
                try
                {
                    PlayerLoop.RunPass(PlayerLoop.Pass.FixedUpdate);
                    try { Physics.StepInternal((float)fdt); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                finally { Time.s_InFixedStep = false; }
            }

            PlayerLoop.RunPass(PlayerLoop.Pass.Update);
            Coroutines.Tick();
            PlayerLoop.RunPass(PlayerLoop.Pass.LateUpdate);

            GUI.BeginFrameInternal();
            PlayerLoop.RunPass(PlayerLoop.Pass.OnGUI);

            PlayerLoop.ProcessDestroys();
            Coroutines.Compact();
            PlayerLoop.Compact();
            InputSystem.InputFeed.OnFrameEnd();
        }

        /// <summary>OnApplicationQuit to every behaviour on an active object, then everything is destroyed.</summary>
        public static void Shutdown()
        {
            if (s_ShutDown) return;
            s_ShutDown = true;
            foreach (MonoBehaviour mb in PlayerLoop.AwakeBehaviours())
                if (!mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
                    Messages.Call(mb.m_Messages.OnApplicationQuit, mb);
            PlayerLoop.DestroyAll();
            PlayerLoop.Compact();
        }
    }
}
