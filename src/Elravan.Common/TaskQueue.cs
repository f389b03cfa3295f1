/*
 * Queue that starts waiting tasks in the order added while fewer than _maxThreads run. Add hooks
 * each task's Complete and Error, so a finished task leaves the running list and pulls the next
 * one in. Remove stops a running task and refills the free slot, or just drops a waiting one.
 */
namespace Elravan.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// Starts tasks in the order added while fewer than _maxThreads run.
    /// </summary>
    public class TaskQueue<T> where T : ITask<T>
    {
        private readonly List<T> _waiting = new List<T>();
        private readonly List<T> _running = new List<T>();

        /// <summary>
        /// Zero unless a subclass sets it, and at zero Start runs nothing.
        /// </summary>
        protected int _maxThreads;

        public virtual T Add(T task)
        {
            task.Complete += OnTaskDone;
            task.Error += OnTaskDone;
            _waiting.Add(task);
            return task;
        }

        public void Start()
        {
            while (_waiting.Count > 0 && _running.Count < _maxThreads)
            {
                var task = _waiting[0];
                _waiting.RemoveAt(0);
                _running.Add(task);
                task.Start();
            }
        }

        public void Remove(T task)
        {
            if (!_running.Remove(task))
            {
                _waiting.Remove(task);
                return;
            }

            task.Stop();
            Start();
        }

        private void OnTaskDone(T task)
        {
            task.Complete -= OnTaskDone;
            task.Error -= OnTaskDone;
            _running.Remove(task);
            Start();
        }
    }
}
