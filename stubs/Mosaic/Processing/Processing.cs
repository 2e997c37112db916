// Stand-in for Mosaic Processing: processes made of processables, run in order by DefaultProcessor with progress.
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mosaic.Processing.Runtime.Abstractions;
using UnityEngine;

namespace Mosaic.Processing.Runtime.Abstractions
{
    public interface IProcessable
    {
        UniTask ProcessAsync(CancellationToken cancellationToken);
    }

    public interface IProcess
    {
        IEnumerable<IProcessable> GetProcessables();
    }

    public interface IProcessProvider
    {
        IProcess GetProcess();
    }
}

namespace Mosaic.Processing.Runtime
{
    public sealed class ActionProcessable : IProcessable
    {
        private readonly Action action;
        public ActionProcessable(Action action) => this.action = action;

        public UniTask ProcessAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            action();
            return UniTask.CompletedTask;
        }
    }

    public sealed class AsyncActionProcessable : IProcessable
    {
        private readonly Func<CancellationToken, UniTask> action;
        public AsyncActionProcessable(Func<CancellationToken, UniTask> action) => this.action = action;
        public UniTask ProcessAsync(CancellationToken cancellationToken) => action(cancellationToken);
    }

    public sealed class Process : IProcess
    {
        private readonly List<IProcessable> processables = new();

        public Process AddProcessable(IProcessable processable)
        {
            processables.Add(processable);
            return this;
        }

        public IEnumerable<IProcessable> GetProcessables() => processables;
    }

    // The inspector list of providers (components implementing IProcessProvider), joined into one process in order.
    [Serializable]
    public sealed class ProcessProviderGroup
    {
        [SerializeField] private List<UnityEngine.Object> providers = new();

        public IProcess GetProcess()
        {
            Process process = new();
            foreach (UnityEngine.Object provider in providers)
                if (provider && provider is IProcessProvider source)
                    foreach (IProcessable processable in source.GetProcess().GetProcessables())
                        process.AddProcessable(processable);
            return process;
        }
    }

    public sealed class ReactiveFloat
    {
        private float value;
        public event Action<float> OnValueChanged;

        public float Value
        {
            get => value;
            set
            {
                if (this.value == value) return;
                this.value = value;
                OnValueChanged?.Invoke(value);
            }
        }
    }

    public sealed class DefaultProcessor
    {
        public ReactiveFloat Progress { get; } = new();

        // Runs the processables one after another; Progress goes from 0 to 1 as each one completes.
        public async UniTask ProcessAsync(IEnumerable<IProcessable> processables, CancellationToken cancellationToken = default)
        {
            List<IProcessable> steps = new(processables);
            Progress.Value = 0f;
            for (int i = 0; i < steps.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await steps[i].ProcessAsync(cancellationToken);
                Progress.Value = (i + 1f) / steps.Count;
            }
            Progress.Value = 1f;
        }
    }
}
