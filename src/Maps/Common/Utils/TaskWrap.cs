/*
 * Implements ITaskWrap by starting the given action on the default task factory.
 */
using System.Threading.Tasks;
using Maps.Common.Types;

namespace Maps.Common.Utils
{
    public class TaskWrap : ITaskWrap
    {
        public Task StartNew(System.Action actionToPerformInNewTask)
        {
            return Task.Factory.StartNew(actionToPerformInNewTask);
        }
    }
}
