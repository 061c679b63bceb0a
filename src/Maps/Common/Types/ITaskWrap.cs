/*
 * Starts an action as a new Task and returns that Task.
 */
using System.Threading.Tasks;

namespace Maps.Common.Types
{
    public interface ITaskWrap
    {
        Task StartNew(System.Action actionToPerformInNewTask);
    }
}
