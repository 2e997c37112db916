/*
 * Runs scene transitions behind a loading screen. Each request builds a list of steps and runs
 * them through a processor whose progress feeds the loading screen. The steps are a configuration
 * check, the startup or transition processes, labelled stages, the scene load itself and a
 * readiness wait. A one-slot semaphore and a version counter serialize requests: a new request
 * cancels the running one, and a request overtaken while waiting gives up with
 * OperationCanceledException. A second instance destroys itself in Awake, while the surviving one
 * persists across loads and unbinds itself from the locator when destroyed.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Mosaic.Feather.Runtime;
using Mosaic.Feather.Runtime.Abstractions.Dependency;
using Mosaic.Feather.Runtime.Accesses;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision;
using Mosaic.Feather.Runtime.DependencyLocation;
using Mosaic.Processing.Runtime;
using Mosaic.Processing.Runtime.Abstractions;
using Object = UnityEngine.Object;
using PurrNet;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Creator
{
    public sealed class SceneFlow : MonoBehaviour, IDependency
    {
        private const int PrototypeFrameRate = 120;
        [SerializeField] private string menuScene = "Menu";
        [SerializeField] private LoadingScreen loadingScreen;
        [SerializeField] private ProcessProviderGroup startupProcesses = new();
        [SerializeField] private ProcessProviderGroup transitionProcesses = new();
        private readonly DefaultProcessor processor = new();
        private readonly SemaphoreSlim transitionGate = new(1, 1);
        private CancellationTokenSource transition;
        /// <summary>
        /// Incremented once per request and compared after the gate is acquired, so a request can
        /// tell whether a later one arrived while it waited.
        /// </summary>
        private int transitionVersion;
        /// <summary>
        /// Set only after a pipeline completes, so the startup processes keep being used until one
        /// load succeeds.
        /// </summary>
        private bool startupComplete;
        /// <summary>
        /// Stays false on a rejected duplicate, so its OnDestroy skips teardown and leaves the
        /// surviving instance bound.
        /// </summary>
        private bool primary;

        /// <summary>
        /// True only while a request holds the gate with its token source installed; requests still
        /// queued on the gate do not count.
        /// </summary>
        public bool IsLoading => transition != null;
        public event System.Action<string> TransitionFailed;
        public void BeginNetworkLoad(string sceneName)
        {
            loadingScreen.Show($"Loading {sceneName}");
            loadingScreen.SetStep("Synchronizing");
        }

        public void CompleteNetworkLoad()
        {
            if (loadingScreen)
            {
                loadingScreen.Hide();
            }
        }

        [Provide(Mosaic.Feather.Runtime.DependencyInjection.Abstractions.Attributes.BucketMode.LinkParent)]
        private SceneFlow Provide() => this;

        private void Awake()
        {
            try
            {
                SceneFlow existing = FeatherDL.Resolve<SceneFlow>().AnySafe();
                if (existing && existing != this)
                {
                    // The throw lands in the catch below, which destroys this duplicate before
                    // primary is set.
                    throw new System.InvalidOperationException();
                }

                primary = true;
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = PrototypeFrameRate;
                UnityProxy.DontDestroyOnLoad(gameObject);
                // Processor progress drives the loading bar; OnDestroy removes this handler for
                // the primary instance.
                processor.Progress.OnValueChanged += loadingScreen.SetProgress;
            }
            catch
            {
                Object.DestroyImmediate(gameObject);
            }
        }

        private async void Start()
        {
            // Cancellation is swallowed because a newer transition or destruction of this object
            // may legitimately preempt the initial menu load.
            try { await LoadMenuAsync(); } catch (System.OperationCanceledException) { }
        }

        private void OnDestroy()
        {
            if (!primary)
            {
                return;
            }

            transition?.Cancel();
            transition?.Dispose();
            processor.Progress.OnValueChanged -= loadingScreen.SetProgress;
            transitionGate.Dispose();
            FeatherDL.Unbind<SceneFlow>()
                .FromBucket(Mosaic.Feather.Runtime.Settings.FeatherSettings.DefaultBucketIdentifier)
                .Unbind();
        }
        public UniTask LoadMenuAsync() => LoadAsync(menuScene, false);
        public UniTask LoadGameplayAsync() => LoadAsync(PrototypeScenes.DefaultGameplay, true);
        /// <summary>
        /// Skips the load step and only waits for the gameplay scene, loaded elsewhere, to become
        /// active and for the local player to be ready.
        /// </summary>
        public UniTask FollowNetworkGameplayAsync() => LoadAsync(PrototypeScenes.DefaultGameplay, true, false);

        public UniTask ReturnToMenuAsync()
        {
            // When exactly one populated, active menu is loaded with no splash or gameplay scene,
            // there is nothing to load, so only the screen is hidden.
            if (HasOneCleanMenu())
            {
                loadingScreen.Hide();
                return UniTask.CompletedTask;
            }

            // Forces a reload even if the menu is already the active scene, which clears leftover
            // scenes.
            return LoadAsync(menuScene, false, true, true);
        }

        private UniTask LoadAsync(string sceneName, bool synchronized) =>
            LoadAsync(sceneName, synchronized, true);

        private UniTask LoadAsync(string sceneName, bool synchronized, bool initiateLoad) =>
            LoadAsync(sceneName, synchronized, initiateLoad, false);

        private async UniTask LoadAsync(
            string sceneName,
            bool synchronized,
            bool initiateLoad,
            bool reloadActiveScene)
        {
            // Example: A takes version 1 and starts. B takes 2, cancels A's token and waits. C
            // takes 3 and cancels the current token. When B gets the gate it sees 2 ≠ 3, releases
            // and throws, so only C runs.
            int requestVersion = Interlocked.Increment(ref transitionVersion);
            transition?.Cancel();
            await transitionGate.WaitAsync(destroyCancellationToken);
            if (requestVersion != Volatile.Read(ref transitionVersion))
            {
                transitionGate.Release();
                throw new System.OperationCanceledException("A newer scene transition replaced this request.");
            }

            transition?.Dispose();
            // Linked to the destroy token so destroying this object also cancels the pipeline.
            CancellationTokenSource current =
                CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            transition = current;
            CancellationToken token = current.Token;
            loadingScreen.Show($"Loading {sceneName}");
            System.Collections.Generic.List<IProcessable> steps = new()
            {
                new ActionProcessable(() => ValidateConfiguration(sceneName)),
            };
            // The first successful load uses the startup group; every later load uses the
            // transition group.
            ProcessProviderGroup selected = startupComplete
                ? transitionProcesses
                : startupProcesses;
            steps.AddRange(selected.GetProcess().GetProcessables());
            steps.Add(Step("Preparing"));
            if (initiateLoad)
            {
                steps.Add(new AsyncActionProcessable(
                    ct => LoadSceneAsync(sceneName, synchronized, reloadActiveScene, ct)));
            }
            steps.Add(new AsyncActionProcessable(ct => WaitForReadinessAsync(sceneName, synchronized, ct)));
            steps.Add(Step("Finalizing"));
            try
            {
                await processor.ProcessAsync(steps, token);
                startupComplete = true;
                loadingScreen.Hide();
            }
            catch (System.OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (System.Exception exception)
            {
                // Failures are shown on the loading screen and raised as an event before being
                // rethrown to the caller.
                loadingScreen.SetError(exception.Message);
                TransitionFailed?.Invoke(exception.Message);
                throw;
            }
            finally
            {
                current.Dispose();
                if (ReferenceEquals(transition, current))
                {
                    transition = null;
                }
                // Released last, after transition is cleared, so the next waiting request starts
                // from a clean slot.
                transitionGate.Release();
            }
        }

        private Mosaic.Processing.Runtime.ActionProcessable Step(string label) =>
            new(() => loadingScreen.SetStep(label));

        private void ValidateConfiguration(string sceneName)
        {
            loadingScreen.SetStep("Validating configuration");
            if (!loadingScreen)
            {
                throw new System.InvalidOperationException("Loading screen is not configured.");
            }
            // Scenes are looked up by the fixed path Assets/Design/Scenes/<name>.unity; a negative
            // index means it is not in the build list.
            if (SceneUtility.GetBuildIndexByScenePath($"Assets/Design/Scenes/{sceneName}.unity") < 0)
            {
                throw new System.InvalidOperationException(
                    $"Scene '{sceneName}' is not enabled in Build Settings.");
            }
        }

        private static async UniTask LoadSceneAsync(
            string sceneName,
            bool synchronized,
            bool reloadActiveScene,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // An unsynchronized request for the scene that is already active is a no-op unless a
            // reload was asked for.
            if (!synchronized && !reloadActiveScene
                && SceneManager.GetActiveScene().name == sceneName)
            {
                return;
            }

            AsyncOperation operation;
            NetworkManager network = NetworkManager.main;
            // On the server a synchronized load goes through the network scene module; clients and
            // offline sessions load locally.
            if (synchronized && network && network.isServer)
            {
                operation = network.sceneModule.LoadSceneAsync(
                    sceneName,
                    LoadSceneMode.Single);
            }
            else
            {
                operation = SceneManager.LoadSceneAsync(sceneName);
            }

            // A null operation is tolerated outside play mode but is an error while playing.
            if (operation == null && !Application.isPlaying)
            {
                return;
            }

            if (operation == null)
            {
                throw new System.InvalidOperationException($"Unable to load scene '{sceneName}'.");
            }

            await operation.ToUniTask(cancellationToken: token);
        }

        private bool HasOneCleanMenu()
        {
            int count = 0;
            bool populated = false;
            bool foreignFirstParty = false;
            // Counts loaded copies of the menu and notes whether any of them has root objects, and
            // flags splash or gameplay scenes that are still loaded.
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded)
                {
                    continue;
                }
                if (scene.name == menuScene)
                {
                    count++;
                    populated |= scene.rootCount > 0;
                    continue;
                }
                if (scene.name == "SplashScreen"
                    || PrototypeScenes.IsGameplay(scene.name))
                {
                    foreignFirstParty = true;
                }
            }

            return !ShouldReloadMenu(
                count,
                SceneManager.GetActiveScene().name == menuScene,
                populated,
                foreignFirstParty);
        }

        /// <summary>
        /// Example: two menu copies gives menuCount 2 and a reload. One active menu with roots and
        /// no other first-party scene gives false, so no reload.
        /// </summary>
        private static bool ShouldReloadMenu(
            int menuCount,
            bool menuActive,
            bool menuPopulated,
            bool hasOtherFirstPartyScene) =>
            menuCount != 1 || !menuActive || !menuPopulated || hasOtherFirstPartyScene;

        private static async UniTask WaitForReadinessAsync(
            string sceneName,
            bool synchronized,
            CancellationToken token)
        {
            // Real time is used so a paused or slowed timeScale cannot stretch the ten-second
            // limit.
            float deadline = Time.realtimeSinceStartup + 10f;
            // Synchronized loads also wait for a local live player, who must report presentation
            // readiness unless the target is the menu.
            while (SceneManager.GetActiveScene().name != sceneName
                || (synchronized
                    && !System.Linq.Enumerable.Any(
                        Player.NetworkPlayer.LivePlayers,
                        x => x.SessionPlayer.IsLocal
                             && (sceneName == "Menu" || x.IsPresentationReady))))
            {
                token.ThrowIfCancellationRequested();
                if (Time.realtimeSinceStartup >= deadline)
                {
                    throw new System.TimeoutException(
                        $"Scene '{sceneName}' did not become ready.");
                }
                // Polls once per Update until ready, cancelled or past the deadline.
                await UniTask.Yield(PlayerLoopTiming.Update, token);
            }
        }
    }
}
