/*
 * Drives the client through three states, idle, setup and profile, from a polling loop. Each pass
 * of StartAsync first applies any state queued since the last pass, then lets the current state do
 * its work. Setup runs the setup logic and moves to profile once that reports it is done. Profile
 * runs the session collection and queues a return to setup when that fails. Status and setup
 * events only queue a state, clear the queue or stop the loop, so any state change they cause
 * happens at the start of the next pass, and every switch must first be accepted by the current
 * state's transition check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Each state calls back into this class from its ProcessAsync. Idle accepts any next state,
    /// setup only accepts profile, and profile only accepts setup.
    /// </summary>
    public class BusinessLogic : IStateLogic, IAsyncDisposable
    {
        private readonly SetupLogic _setupLogic;
        private readonly StatusProvider _statusProvider;
        private readonly SessionCollectionLogic _sessionCollectionLogic;
        private readonly int _processLoopWait;
        private readonly bool _waitForReady;

        /// <summary>
        /// Starts as idle and is replaced only after the current state accepts the transition to
        /// the new one.
        /// </summary>
        private BusinessLogicState _internalState;
        /// <summary>
        /// Holds at most one pending state, so a later QueueState call overwrites an earlier one
        /// that has not been applied yet.
        /// </summary>
        private BusinessLogicState? _queuedState;

        /// <summary>
        /// Only wraps the private constructor.
        /// </summary>
        public static BusinessLogic Create(
            SetupLogic setupLogic,
            StatusProvider statusProvider,
            SessionCollectionLogic sessionCollectionLogic,
            int processLoopWait,
            bool waitForReady = true
            )
        {
            return new BusinessLogic(
                setupLogic,
                statusProvider,
                sessionCollectionLogic,
                processLoopWait,
                waitForReady
            );
        }

        /// <summary>
        /// With waitForReady false, idle is left for setup at once. With it true, the method
        /// returns and setup is queued later by the status provider's ready event.
        /// </summary>
        public async Task WaitForReady()
        {
            if (_waitForReady)
            {
                return;
            }
            await UpdateInternalStateAsync(new SetupState(this));
        }

        /// <summary>
        /// Cleared by Shutdown, DisposeAsync or the shutdown event. The loop checks it only between
        /// passes, so a pass already running finishes first.
        /// </summary>
        private bool _keepRunning = true;

        private BusinessLogic(
            SetupLogic setupLogic,
            StatusProvider statusProvider,
            SessionCollectionLogic sessionCollectionLogic,
            int processLoopWait,
            bool waitForReady = true
        )
        {
            _internalState = new BusinessIdleState(this);
            _processLoopWait = processLoopWait;
            _waitForReady = waitForReady;

            _setupLogic = setupLogic;
            _setupLogic.OnSetupWillBeUpdated += HandleOnSetupWillBeUpdated;
            _sessionCollectionLogic = sessionCollectionLogic;

            _statusProvider = statusProvider;
            _statusProvider.OnReady += HandleOnReady;
            _statusProvider.OnCleanUpState += HandleOnCleanUpState;
            _statusProvider.OnShutdown += HandleOnShutdown;
        }

        public async ValueTask DisposeAsync()
        {
            Log.Debug("Begin dispose");

            // The loop flag is cleared before the sessions are disposed, so no new pass starts on
            // disposed sessions.
            Shutdown();
            await _sessionCollectionLogic.DisposeAsync().ConfigureAwait(false);
            _statusProvider.OnReady -= HandleOnReady;
            _statusProvider.OnCleanUpState -= HandleOnCleanUpState;
            _statusProvider.OnShutdown -= HandleOnShutdown;

            Log.Debug("Dispose completed");
            GC.SuppressFinalize(this);
        }

        public void Shutdown()
        {
            _keepRunning = false;
        }

        /// <summary>
        /// Example run: idle, a ready event queues setup, the next pass switches to setup, setup
        /// finishes and switches to profile, the sessions fail and queue setup, and the pass after
        /// that switches back to setup.
        /// </summary>
        public async Task StartAsync()
        {
            while (_keepRunning)
            {
                Time currentTime = Time.GetTimeInSecondsSinceStart();
                await ProcessAsync(currentTime);
                // Thread.Sleep blocks the calling thread for the given number of milliseconds
                // between passes.
                Thread.Sleep(_processLoopWait);
            }
        }

        private async Task ProcessAsync(Time currentTime)
        {
            // Applying the queued state first means a state queued in the previous pass or by an
            // event is in effect before this pass's work runs.
            await UpdateToQueuedStateAsync();
            await _internalState.ProcessAsync(currentTime);
        }

        public async Task ProcessSetupAsync(Time currentTime)
        {
            // Stays in setup while the setup logic has not finished, or when shutdown was
            // requested meanwhile, so no profile work begins during shutdown.
            if (!await _setupLogic.ProcessAsync(currentTime).ConfigureAwait(false) || !_keepRunning)
            {
                return;
            }
            // Switches at once instead of queuing, so profile work runs on the next pass.
            await UpdateInternalStateAsync(new ProfileState(this));
        }

        public async Task ProcessProfileAsync(Time currentTime)
        {
            if (!await _sessionCollectionLogic.ProcessAsync(currentTime))
            {
                // Queued instead of switched, so the current profile pass completes before setup
                // takes over.
                QueueState(new SetupState(this));
            }
        }

        public Task PrepareStateAsync(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

            // The current state is sent when entering profile. It is also sent when entering setup
            // while no setup has been created and the setup logic will not migrate one.
            if ((internalState is SetupState && _statusProvider.AppSettings.Setup.Created == false && _setupLogic.WillMigrate == false) ||
                (internalState is ProfileState))
            {
                // Send welcome page
                _statusProvider.SendCurrentState();
            }

            return Task.CompletedTask;
        }

        public Task DiscardStateAsync(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.PrintClassName()}'");

            return Task.CompletedTask;
        }

        private void QueueState(BusinessLogicState queuedState)
        {
            Log.Debug($"Queuing state '{queuedState.PrintClassName()}'");

            _queuedState = queuedState;
        }

        private async Task UpdateToQueuedStateAsync()
        {
            if (_queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state ['{_queuedState}']");
            await UpdateInternalStateAsync(_queuedState);
            // The queue is cleared even when the transition was rejected. An invalid queued state,
            // such as setup while already in setup, is dropped and not retried.
            _queuedState = null;
        }

        private async Task UpdateInternalStateAsync(BusinessLogicState newState)
        {
            // On rejection the current state stays, and nothing is discarded or prepared.
            if (!await _internalState.DoTransitionAsync(newState))
            {
                return;
            }
            Log.Debug($"NewLogicState ['{newState}', prev '{_internalState}']");
            _internalState = newState;
        }

        private void HandleOnReady()
        {
            // Only a ready event that arrives while idle leads out of idle. In any other state it
            // is ignored.
            if (_internalState is BusinessIdleState)
            {
                QueueState(new SetupState(this));
            }
        }

        private void HandleOnCleanUpState()
        {
            // Drops a pending state without touching the current one.
            _queuedState = null;
        }

        private void HandleOnShutdown()
        {
            Log.Debug("Shutdown requested");

            _keepRunning = false;
        }

        private void HandleOnSetupWillBeUpdated()
        {
            // If not in setup state revert to setup state to allow setup update
            // Return in all cases since after idle state, the next state will be set
            if (_internalState is BusinessIdleState)
            {
                return;
            }

            // Nothing is queued while already in setup, since setup cannot transition to itself.
            if (_internalState is not SetupState)
            {
                QueueState(new SetupState(this));
            }
        }
    }

    public abstract class BusinessLogicState : InternalState<BusinessLogic>
    {
        protected BusinessLogicState(BusinessLogic logic) : base(logic)
        {
        }
    }

    internal class BusinessIdleState : BusinessLogicState
    {
        public BusinessIdleState(BusinessLogic businessLogic) : base(businessLogic)
        {
        }

        /// <summary>
        /// Accepting everything is what lets WaitForReady and the ready event move out of idle.
        /// </summary>
        protected override bool IsValidTransition(IInternalState newState)
        {
            return true;
        }

        public override Task ProcessAsync(Time currentTime)
        {
            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return "idle";
        }
    }

    internal class SetupState : BusinessLogicState
    {
        public SetupState(BusinessLogic businessLogic) : base(businessLogic)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is ProfileState;
        }

        public override async Task ProcessAsync(Time currentTime)
        {
            await Logic.ProcessSetupAsync(currentTime);
        }

        public override string ToString()
        {
            return "setup";
        }
    }

    internal class ProfileState : BusinessLogicState
    {
        public ProfileState(BusinessLogic businessLogic) : base(businessLogic)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is SetupState;
        }

        public override async Task ProcessAsync(Time currentTime)
        {
            await Logic.ProcessProfileAsync(currentTime);
        }

        public override string ToString()
        {
            return "profile";
        }
    }
}
