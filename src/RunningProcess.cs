/*
 * Pairs a started step's description, which appears in the progress line, with the task that
 * delivers its RunResult.
 */
using System.Threading.Tasks;

namespace SarSetup
{
    /// <summary>已啟動的安裝動作：說明（無法啟動時為 null）與等待結果的工作。</summary>
    internal sealed class RunningProcess
    {
        public RunningProcess(string description, Task<RunResult> task)
        {
            Description = description;
            Task = task;
        }

        public string Description { get; }

        public Task<RunResult> Task { get; }
    }
}
