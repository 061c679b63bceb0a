using System.Collections.Generic;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Service to register job engines.
    /// </summary>
    public interface IAddJobEngineService
    {
        /// <summary>
        /// Comes in a single form and a bulk form; the bulk form accepts any sequence.
        /// </summary>
        void AddJobEngine(IJobEngine jobEngine);
        void AddJobEngines(IEnumerable<IJobEngine> engines);
    }
}
