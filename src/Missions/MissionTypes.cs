/*
 * Enums for effect, mission and step kinds; EffectKind.None is zero, so an unset EffectKind field
 * reads as None.
 */
namespace Enterprise.Missions
{
    /// <summary>Which class an effect belongs to.</summary>
    public enum EffectKind { None, HullDamage, ShieldDrain, SystemDamage, CoreHeat, PowerFluctuation, SlowRepairs, FailureStorm }

    public enum MissionKind { Anomaly, DistressCall, Survey, Episode }

    public enum StepType { Orders, Travel, Scan, Decision, Engineering, Wrapup, Beat, Effort }
}
