/*
 * Declares byte-backed enums for actor task kinds, task outcomes and the pose used at a point of
 * interest.
 */
using PurrNet.Packing;
using UnityEngine;

namespace Actors
{
    public enum ActorTaskType : byte
    {
        /// <summary>
        /// Being 0, None is the default value of ActorTaskType.
        /// </summary>
        None,
        GoTo,
        Wait,
        Sit,
        LookAt,
        Follow,
        Flee,
        Leave
    }

    public enum ActorTaskResult : byte
    {
        Succeeded,
        Failed,
        Cancelled,
        Unreachable
    }

    public enum PointOfInterestPose : byte
    {
        Stand,
        Sit
    }
}
