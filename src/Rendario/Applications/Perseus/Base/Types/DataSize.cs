using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// The space a job needs, in bytes: on disk for its results, for its temporary files and in
    /// memory.
    /// </summary>
    [DataContract]
    public struct DataSize
    {
        public DataSize(long disk, long temporary, long memory)
        {
            Disk = disk;
            Temporary = temporary;
            Memory = memory;
        }

        [DataMember]
        public long Disk { get; private set; }

        [DataMember]
        public long Temporary { get; private set; }

        [DataMember]
        public long Memory { get; private set; }
    }
}
