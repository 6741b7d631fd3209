/*
 * Calls BaseAI's non-public MoveTo through a delegate bound once by reflection, letting worker
 * code drive a MonsterAI toward a point.
 */
namespace GreydwarfWorkers;

using System.Reflection;
using UnityEngine;

public static class WorkerMovement
{
    private delegate bool MoveToDelegate(BaseAI instance, float deltaTime, Vector3 target, float stopDistance, bool run);

    /// <summary>
    /// The lookup matches the float, Vector3, float, bool overload; the open-instance delegate
    /// takes the BaseAI as its first argument.
    /// </summary>
    private static readonly MethodInfo MoveToMethod =
        typeof(BaseAI).GetMethod(
            "MoveTo",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) },
            null);

    private static readonly MoveToDelegate MoveToDelegateMethod =
        (MoveToDelegate)MoveToMethod.CreateDelegate(typeof(MoveToDelegate));

    public static bool MoveTo(MonsterAI monsterAI, float deltaTime, Vector3 target, float stopDistance)
    {
        if (monsterAI == null || MoveToDelegateMethod == null)
        {
            return false;
        }

        // Run is always false, so workers walk.
        return MoveToDelegateMethod(monsterAI, deltaTime, target, stopDistance, false);
    }
}
