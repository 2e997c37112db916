using Gameplay;
using UnityEngine;

namespace Debugging
{
    /// <summary>
    /// Adds a configured amount to a shared <see cref="ObjectiveCounter"/>.
    /// </summary>
    public sealed class ObjectiveCounterContribution : MonoBehaviour
    {
        [SerializeField] ObjectiveCounter counter;
        [SerializeField] float amount = 25f;

        public void Add() => counter?.ServerAdd(amount);
    }
}
