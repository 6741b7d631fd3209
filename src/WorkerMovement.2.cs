/*
 * Lets worker code call the game's non-public BaseAI.MoveTo by binding it once, through
 * reflection, to a typed delegate, so each call skips reflective invoke.
 */
using System.Reflection;
using UnityEngine;

namespace GreydwarfWorkers
{
    public static class WorkerMovement
    {
        /// <summary>
        /// Selects the overload taking delta time, target, stop distance and a run flag.
        /// </summary>
        private static readonly MethodInfo MoveToMethod = typeof(BaseAI).GetMethod(
            "MoveTo",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) },
            null);

        private delegate bool MoveToDelegate(BaseAI instance, float deltaTime, Vector3 target, float stopDistance, bool run);

        /// <summary>
        /// An open-instance delegate takes the BaseAI as its first argument, so one delegate serves
        /// every worker.
        /// </summary>
        private static readonly MoveToDelegate MoveToDelegateMethod =
            (MoveToDelegate)MoveToMethod.CreateDelegate(typeof(MoveToDelegate));

        /// <summary>
        /// Move toward a target point using BaseAI navigation.
        /// </summary>
        public static bool MoveTo(MonsterAI monsterAI, float deltaTime, Vector3 target, float stopDistance)
        {
            if (monsterAI == null || MoveToDelegateMethod == null)
            {
                return false;
            }

            // Always passes false for the run flag and returns BaseAI's result.
            return MoveToDelegateMethod.Invoke(monsterAI, deltaTime, target, stopDistance, false);
        }
    }
}
