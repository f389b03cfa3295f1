/*
 * Raises how many bundle downloads may run at once in steps. The limit starts at the first entry
 * of the thread list, and after as many successful completions as the current entry, it moves to
 * the next entry. The first failure puts the limit back to the first entry and freezes it there.
 * After that, tasks added to the queue are no longer watched.
 */
namespace Elravan.Rambo.Resources.CDN
{
    using System.Collections.Generic;

    using Common;

    internal class AdaptiveTaskQueue : TaskQueue<LoadBundleTask>
    {
        /// <summary>
        /// Concurrency steps, and the number of completions needed to leave each step; it must hold
        /// at least one entry.
        /// </summary>
        private readonly List<int> _threadsList;
        private readonly int _maxPosition;

        /// <summary>
        /// Once set, this stays true, so the limit never climbs again.
        /// </summary>
        private bool _errorOccured;

        private int _doneCounter;
        private int _currentPosition;

        /// <summary>
        /// With the list [2, 4, 8], the limit starts at 2.
        /// </summary>
        public AdaptiveTaskQueue(List<int> threadsList)
        {
            _threadsList = threadsList;
            _maxThreads = _threadsList[0];
            _currentPosition = 0;
            _maxPosition = threadsList.Count;
        }

        public override LoadBundleTask Add(LoadBundleTask task)
        {
            if (!_errorOccured)
            {
                task.Error += TaskOnError;
                task.Complete += TaskOnComplete;
            }

            return base.Add(task);
        }

        private void TaskOnComplete(LoadBundleTask loadBundleTask)
        {
            loadBundleTask.Error -= TaskOnError;
            loadBundleTask.Complete -= TaskOnComplete;

            // Tracing [2, 4, 8]: after 2 completions the limit becomes 4, and after 4 more it
            // becomes 8. After 8 more, the position reaches 3, which equals _maxPosition, so the
            // limit stays at 8 and counting stops.
            if (!_errorOccured && _currentPosition < _maxPosition)
            {
                _doneCounter++;
                if (_doneCounter >= _threadsList[_currentPosition])
                {
                    _doneCounter = 0;
                    _currentPosition++;

                    if (_currentPosition < _maxPosition)
                    {
                        _maxThreads = _threadsList[_currentPosition];
                    }
                }
            }
        }

        private void TaskOnError(LoadBundleTask loadBundleTask)
        {
            loadBundleTask.Error -= TaskOnError;
            loadBundleTask.Complete -= TaskOnComplete;

            _errorOccured = true;
            _maxThreads = _threadsList[0];
        }
    }
}
