/*
 * Carries the outcome of an update step. It is either a bare state, or a Complete state that
 * carries the action to start installing, an optional link and a flag.
 */
using Shared.Client.Logic.Components.Ui.Types;
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public class UpdateClientResult
    {
        public UpdateClientState State { get; }
        public Func<Task<(bool succeed, ErrorMessage? error)>>? StartUpdateActionAsync { get; }
        public string? UpdateLink { get; }
        public bool IsUpgradableGnomeSoftware { get; }

        public UpdateClientResult(Func<Task<(bool succeed, ErrorMessage? error)>> startUpdatingAsync, string? updateLink, bool isUpgradableGnomeSoftware = false)
        {
            State = UpdateClientState.Complete;
            StartUpdateActionAsync = startUpdatingAsync;
            UpdateLink = updateLink;
            IsUpgradableGnomeSoftware = isUpgradableGnomeSoftware;
        }

        /// <summary>
        /// A result built from a state alone has a null action and link, and the flag is false.
        /// </summary>
        public UpdateClientResult(UpdateClientState state)
        {
            State = state;
        }
    }
}
