/*
 * Holds the blending parameters of a fixed list of channels plus a shared AdditiveAlpha. It
 * re-raises each channel's property changes as its own PropertyChanged events. It saves itself as
 * XML in a fixed-name file inside a given folder and loads itself from there. Both file methods
 * switch the thread culture to invariant while they run, so numbers are written and parsed the
 * same way on any machine. Equality compares the channel count, AdditiveAlpha and every channel in
 * order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using System.Xml;
using Maps.Common.Pyramid;
using Maps.Common.Types;

namespace Maps.Common.Various
{
    public class MultiChannelPreprocessParameters 
        : IMultiChannelPreprocessParameters
        , IPreprocessParameters
        , INotifyPropertyChanged 
    {
        #region Fields
        /// <summary>
        /// Static, so writes from all instances in this process run one at a time.
        /// </summary>
        private static readonly object FileAccessLockObject = new object();
        private const string DefaultFilename = "MultiChannelParams.xml";
        #endregion Fields

        /// <summary>
        /// Stays -1 unless set, or read from a file that has the AdditiveAlpha attribute.
        /// </summary>
        public double AdditiveAlpha { get; set; } = -1;

        #region Initialisation
        /// <summary>
        /// Creates count new channels, each subscribed to channel_PropertyChanged; only the first
        /// is then set visible.
        /// </summary>
        public MultiChannelPreprocessParameters(int count)
        {
            this.channels = new List<IChannelPreprocessParameters>(count);
            for (int i = 0; i < count; i++)
            {
                ChannelParameters newChannel = new ChannelParameters();
                newChannel.PropertyChanged += this.channel_PropertyChanged;
                this.channels.Add(newChannel);
            }
            if (count > 0)
            {
                ((ChannelParameters)this.channels[0]).IsVisible = true;
            }
        }
        #endregion Initialisation

        /// <summary>
        /// Finds the sender's index by reference and raises, for example,
        /// "ChannelParameters[2].Opacity" for an Opacity change on the third channel; a sender not
        /// in the list yields an index equal to the channel count.
        /// </summary>
        private void channel_PropertyChanged(
            object sender, PropertyChangedEventArgs e)
        {
            int i;
            for (i = 0; i < channels.Count; i++)
            {
                if (channels[i] == sender)
                {
                    break;
                }
            }
            OnPropertyChanged(String.Format(
                "ChannelParameters[{0}].{1}", i, e.PropertyName));
        }

        #region Properties
        private readonly List<IChannelPreprocessParameters> channels;
        /// <summary>
        /// A read-only wrapper, so callers cannot add or remove channels, but the channel objects
        /// themselves stay changeable.
        /// </summary>
        public IList<IChannelPreprocessParameters> Channels
        {
            get
            {
                return channels.AsReadOnly();
            }
        }
        #endregion Properties

        /// <summary>
        /// Unsubscribes before removing, so the removed channel raises no more events here; later
        /// channels move down one index.
        /// </summary>
        public void RemoveChannel(int index)
        {
            if (index < 0 || index >= channels.Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            channels[index].PropertyChanged -= channel_PropertyChanged;
            channels.RemoveAt(index);
            OnPropertyChanged("Channels");
        }

        #region FileIO
        /// <summary>Reloads settings from a file.</summary>
        public static MultiChannelPreprocessParameters ReadFromFile(string fileSystemLocation)
        {
            // Stays null when the file does not exist, and is reset to null when loading fails,
            // for example when Count is missing or a Channel Index lies outside 0 to Count - 1.
            MultiChannelPreprocessParameters result = null;
            string fullPath = Path.Combine(fileSystemLocation, DefaultFilename);
            if (File.Exists(fullPath))
            {
                var cultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(fullPath);
                    XmlElement mcppElem = doc.SelectSingleNode("MultiChannelParameters") as XmlElement;
                    result = new MultiChannelPreprocessParameters(
                        int.Parse(mcppElem.GetAttribute("Count")));
                    if (mcppElem.HasAttribute("AdditiveAlpha"))
                    {
                        result.AdditiveAlpha = double.Parse(
                            mcppElem.GetAttribute("AdditiveAlpha"));
                    }

                    foreach (XmlElement el in mcppElem.SelectNodes("Channel"))
                    {
                        // Channels are matched by their Index attribute, not by their order in the
                        // file.
                        int index = int.Parse(el.GetAttribute("Index"));
                        ((ChannelParameters)result.Channels[index]).ReadFromXml(doc, el);
                    }
                }
                catch (Exception ex)
                {
                    Properties.Log.Error("Invalid MultiChannelPreprocessParameters file.", ex);
                    result = null;
                }
                finally
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
                }
            }
            return result;
        }

        /// <summary>Stores settings in a file.</summary>
        public virtual void WriteToFile(string fileSystemLocation)
        {
            System.Globalization.CultureInfo prevCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                lock (FileAccessLockObject)
                {
                    XmlDocument doc = new XmlDocument();
                    XmlElement mcppElem = doc.CreateElement("MultiChannelParameters");
                    mcppElem.SetAttribute("Count", Channels.Count.ToString());
                    mcppElem.SetAttribute("AdditiveAlpha", this.AdditiveAlpha.ToString());
                    for (int i = 0; i < Channels.Count; i++)
                    {
                        XmlElement cpElem = doc.CreateElement("Channel");
                        cpElem.SetAttribute("Index", i.ToString());
                        ((ChannelParameters)Channels[i]).WriteToXml(doc, cpElem);
                        mcppElem.AppendChild(cpElem);
                    }
                    doc.AppendChild(mcppElem);
                    // Creates the folder if needed; each save overwrites the previous file.
                    Directory.CreateDirectory(fileSystemLocation);
                    doc.Save(Path.Combine(fileSystemLocation, DefaultFilename));
                }
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = prevCultureInfo;
            }
        }
        #endregion FileIO

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public void ApplyOnImage(WriteableBitmap image)
        {
            throw new NotSupportedException("MultiChannelPreprocessParameters.ApplyOnImage() is deprecated!");
        }

        #region INotifyPropertyChanged Members
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The changed property name.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Equals & GetHashCode
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            MultiChannelPreprocessParameters other = obj as MultiChannelPreprocessParameters;
            if (other == null) return false;
            if (channels.Count != other.channels.Count) return false;
            // AdditiveAlpha is compared within a tolerance through DoubleEqualsWithDelta, not for
            // exact equality.
            if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(AdditiveAlpha, other.AdditiveAlpha)) return false;
            for (int i = 0; i < channels.Count; i++)
            {
                if (!channels[i].Equals(other.channels[i])) return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Hashes only the first channel, which equal instances share as long as the channels'
            // Equals and GetHashCode agree; an empty list hashes to 0.
            return channels.Count == 0 ? 0 : channels[0].GetHashCode();
        }
        #endregion Equals & GetHashCode
    }
}
