/*
 * Holds a job's identity, display name, state and progress as a data contract, and raises
 * PropertyChanged when a notifying setter stores a different value. Fields marked DataMember
 * travel with serialization. canStart and the error and warning messages do not, so after
 * deserialization they come back as false and null. Derived jobs can override the virtual
 * properties and the estimate methods, which here report zero data space and do no work.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;

using Rendario.Applications.Perseus.Base.Types;

using Maps.Common.PerseusBase;
using Maps.Common.Types;

namespace Rendario.Applications.Perseus.Base
{
    [DataContract(IsReference = true)]
    public class JobDescriptor : IJob, INotifyPropertyChanged
    {
        /// <summary>
        /// A data contract serializer skips initializers, so a deserialized job keeps its stored
        /// Guid while a newly constructed one gets a fresh one.
        /// </summary>
        [DataMember]
        protected Guid guid = Guid.NewGuid();
        [DataMember]
        protected bool isScheduled;
        [DataMember]
        protected string displayName;
        [DataMember]
        protected Guid? pluginGuid;
        [DataMember]
        protected bool usesMicroscope;
        /// <summary>
        /// Omitted from output while zero.
        /// </summary>
        [DataMember(EmitDefaultValue=false)]
        protected long dataSpaceNeeded;
        [DataMember]
        protected JobState jobState;
        [DataMember]
        private double progress;

        private bool canStart;
        private string errorMessage;
        private string warningMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each notifying setter compares first, so assigning the current value raises nothing; a
        /// derived override that skips the base setter raises nothing either.
        /// </summary>
        public virtual bool IsScheduled
        {
            get { return isScheduled; }
            set{
                if(isScheduled != value) {
                    isScheduled = value;
                    OnPropertyChanged("IsScheduled");
                }
            }
        }

        /// <summary>
        /// PluginGuid, Guid and UsesMicroscope change without notification.
        /// </summary>
        public Guid? PluginGuid
        {
            get { return pluginGuid; }
            set { pluginGuid = value; }
        }
        
        public virtual string DisplayName 
        { 
            get { return displayName; }
            set{
                if(displayName != value) {
                    displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        public Guid Guid
        {
            get { return guid; }
            protected set { guid = value; }
        }

        public bool UsesMicroscope
        {
            get { return usesMicroscope; }
            protected set { usesMicroscope = value; }
        }

        public virtual JobState JobState
        {
            get { return jobState; }
            set{
                if(jobState != value) {
                    jobState = value;
                    OnPropertyChanged("JobState");
                }
            }
        }

        public virtual double Progress 
        {
            get { return progress; }
            set{
                // A tolerance comparison keeps tiny floating-point changes from raising Progress
                // notifications.
                if(!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(progress, value)) {
                    progress = value;
                    OnPropertyChanged("Progress");
                }
            }
        }

        public virtual bool CanBeStarted 
        {
            get { return canStart; }
            set{
                if(canStart != value) {
                    canStart = value;
                    OnPropertyChanged("CanBeStarted");
                }
            }
        }

        public virtual string ErrorMessage 
        {
            get { return errorMessage; }
            set{
                if(errorMessage != value) {
                    errorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        }

        public virtual string WarningMessage 
        {
            get { return warningMessage; }
            set{
                if(warningMessage != value) {
                    warningMessage = value;
                    OnPropertyChanged("WarningMessage");
                }
            }
        }

        /// <summary>
        /// The base estimate returns an all-zero DataSize and, having no await, completes
        /// synchronously without reading the token.
        /// </summary>
        public virtual async Task<DataSize> EstimateDataSpaceNeededAsync(System.Threading.CancellationToken cancellationToken)
        {
            var dataSize = new DataSize(0, 0, 0);
            return dataSize;
        }

        public virtual async Task EstimateTimeNeededAsync()
        {
        }
        
        public event EventHandler DataSpaceNeededChanged;

        /// <summary>
        /// The name passed must match the property name for bindings to react.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this,
                    new PropertyChangedEventArgs(propertyName));
            }
        }

        protected void OnDataSpaceNeededChanged()
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot make it null.
            var notifyEvent = DataSpaceNeededChanged;
            if (notifyEvent != null)
            {
                notifyEvent(this, EventArgs.Empty);
            }
        }              
    }
}
