/*
 * Calls ResetWork on a Workable once a delay has passed after ScheduleReset, measured in scaled
 * game time.
 */
using Gameplay;
using UnityEngine;

namespace Debugging
{
    public sealed class WorkableDemoReset : MonoBehaviour
    {
        [SerializeField] private Workable workable;
        [SerializeField, Min(0f)] private float delay = 1f;
        private bool scheduled;
        private float resetAt;

        public void ScheduleReset()
        {
            // Repeat calls while a reset is pending are ignored, so the first deadline stands;
            // disabling the component cancels the pending reset.
            if (scheduled) return;
            scheduled = true;
            resetAt = Time.time + delay;
        }

        private void Update()
        {
            if (!scheduled || Time.time < resetAt) return;
            scheduled = false;
            if (workable) workable.ResetWork();
        }

        private void OnDisable() => scheduled = false;
    }
}
