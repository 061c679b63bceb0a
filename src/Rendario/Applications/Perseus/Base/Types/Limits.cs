/*
 * A settable minimum and maximum of one type, with no order enforced between them.
 */
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    [DataContract]
    public struct Limits<T>
    {
        [DataMember]
        public T Min { get; set; }

        [DataMember]
        public T Max { get; set; }
    }
}
