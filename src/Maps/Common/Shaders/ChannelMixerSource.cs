using System.Collections.Generic;

namespace Maps.Common.Shaders
{
	/// <summary>
	/// One input layer for the mixers. SourcePixels must be Pbgra32 with at least the mixer's
	/// height * stride bytes.
	/// </summary>
	public class ChannelMixerSource
	{
		public byte[] SourcePixels { get; set; }
		/// <summary>
		/// The layer as an image, for the GPU mixer.
		/// </summary>
		public System.Windows.Media.Imaging.BitmapSource BitmapSource { get; set; }
		public bool Additive { get; set; }
		public bool IsVisible { get; set; }
		public double Opacity { get; set; }
		public int DisplayOrder { get; set; }
		/// <summary>
		/// The mixers read the "MaxValue" entry, parsed with the invariant culture; a null
		/// dictionary means 1.0.
		/// </summary>
		public IDictionary<string, string> Metadata { get; set; }
	}
}
