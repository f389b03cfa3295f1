/*
 * Contract for a job that can be started and stopped and reports itself through Complete or Error.
 */
namespace Elravan.Common
{
    using System;

    public interface ITask<T>
    {
        Action<T> Complete { get; set; }

        Action<T> Error { get; set; }

        void Start();

        void Stop();
    }
}
