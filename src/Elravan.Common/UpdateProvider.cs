namespace Elravan.Common
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Runs the subscribed actions once a frame; the host calls Update.
    /// </summary>
    public class UpdateProvider
    {
        private readonly List<Action> _actions = new List<Action>();

        public static UpdateProvider Instance { get; } = new UpdateProvider();

        public void SubscribeUpdate(Action action, bool allowDuplicate)
        {
            if (allowDuplicate || !_actions.Contains(action))
            {
                _actions.Add(action);
            }
        }

        public void UnSubscribeUpdate(Action action)
        {
            _actions.Remove(action);
        }

        public void Update()
        {
            // Actions added during this frame run from the next; one removed during it no longer runs.
            foreach (var action in _actions.ToArray())
            {
                if (_actions.Contains(action))
                {
                    action();
                }
            }
        }
    }
}
