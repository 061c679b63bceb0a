using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Maps.Plugins.Interfaces;
using System.IO;
using Rendario.Types;
using OpenCvSharp;

namespace Maps.Common.Shaders
{
	/// <summary>
	/// Mixes channel sources into one Pbgra32 buffer: additive sources build a colour layer, the
	/// rest are composited over in DisplayOrder, then the colour layer is laid on top.
	/// </summary>
	public class ChannelMixerShader2 : IChannelMixerShader
	{
		private const double WPF_DPI_X = 96.0;
		private const double WPF_DPI_Y = 96.0;

		private int width;
		private int height;
		private int stride;

		private byte[] additivePixels;
		private byte[] outputPixels;
		private byte[] sourcePixels;

		public int Stride
		{
			get { return stride; }
		}
		
		private double dpiX = WPF_DPI_X;
		private double dpiY = WPF_DPI_Y;

		public ChannelMixerShader2(int width, int height, double dpiX, double dpiY)
		{
			this.height = height;
			this.width = width;
			this.dpiX = dpiX;
			this.dpiY = dpiY;
			// Pbgra32 is 32 bits, so stride is width * 4 bytes; e.g. width 100 gives stride 400.
			stride = (int)Math.Floor((width * PixelFormats.Pbgra32.BitsPerPixel + 7) / 8.0);
			additivePixels = new byte[height * stride];
			outputPixels = new byte[height * stride];
		}

		public double AdditiveOpacity
		{
			get;
			set;
		}

		/// <summary>
		/// Returns the internal output buffer itself, so the next call overwrites what an earlier
		/// caller holds. Every source buffer must be at least height * stride bytes.
		/// </summary>
		public byte[] Run(IList<ChannelMixerSource> sources)
		{
			// An empty list is rejected here; an empty group later just leaves its buffer cleared.
			if (sources.Count == 0)
				throw new Exception("Shader must have at least one source assigned.");

			//Group the sources by alpha or red/green/blue.
			IList<ChannelMixerSource> additiveSources = sources.Where(s => s.Additive).OrderBy(s => s.DisplayOrder).ToList();
			// OrderBy is stable, so sources with equal DisplayOrder keep their input order, and
			// later ones land on top.
			IList<ChannelMixerSource> nonAdditiveSources = sources.Where(s => !s.Additive).OrderBy(s => s.DisplayOrder).ToList();

			//alpha loop, then colors loop...
			IList<ChannelMixerSource>[] sourceGroups = new IList<ChannelMixerSource>[] { additiveSources, nonAdditiveSources };

			//Left to right, top to bottom, per 4 bytes.
			int numPixels = outputPixels.Length;

			//Temps.
			double a;
			double R;
			double G;
			double B;
			double Ai;
			double Ri;
			double Bi;
			double Gi;


			Array.Clear(additivePixels, 0, additivePixels.Length);
			// Both buffers start fully transparent black, so the first source composites over
			// nothing.
			Array.Clear(outputPixels, 0, additivePixels.Length);

			a = 1;
			R = 0;
			G = 0;
			B = 0;
			Ai = 1;
			Ri = 0;
			Gi = 0;
			Bi = 0;

			ChannelMixerSource source;

			unsafe
			{
				fixed (byte* pAdditivePixels = &additivePixels[0], pOutputPixels = &outputPixels[0])
				{
					// Index i picks both the group and its buffer, so this array and sourceGroups
					// must stay in the same order.
					byte*[] pixelsForGroup = new byte*[] { pAdditivePixels, pOutputPixels }; //Should be in the same order as the groups.

					for (int i = 0; i < 2; i++)
					{
						IList<ChannelMixerSource> group = sourceGroups[i];
						byte* pixels = pixelsForGroup[i];

						for (int j = 0; j < group.Count; j++)
						{
							source = group[j];
							sourcePixels = source.SourcePixels;

							// Taking &sourcePixels[0] throws on an empty array, so each source
							// needs at least one pixel.
							fixed (byte* pSource = &sourcePixels[0])
							{
								for (int pix = 0; pix < numPixels; pix += sizeof(Pbgra32Pixel))
								{
									Pbgra32Pixel* pixSrc = (Pbgra32Pixel*)&(pSource[pix]);
									Pbgra32Pixel* pixDst = (Pbgra32Pixel*)&(pixels[pix]);

									a = pixDst->Alpha / 255.0;
									R = pixDst->Red / 255.0;
									B = pixDst->Blue / 255.0;
									G = pixDst->Green / 255.0;


									//Source
									Ai = pixSrc->Alpha / 255.0;
									Ri = pixSrc->Red / 255.0;
									Bi = pixSrc->Blue / 255.0;
									Gi = pixSrc->Green / 255.0;

									// Source-over for premultiplied colour: the source is already
									// scaled by its alpha, so only the destination is weighted by
									// (1 - Ai).
									a = Ai + (1.0 - Ai) * a;
									R = Ri + (1.0 - Ai) * R;
									B = Bi + (1.0 - Ai) * B;
									G = Gi + (1.0 - Ai) * G;

									// Rounding adds 0.5 before the byte cast, so anything above
									// 1.0 would wrap; clamping keeps it at 255.
									if (R > 1.0)
										R = 1.0;

									if (B > 1.0)
										B = 1.0;

									if (G > 1.0)
										G = 1.0;

									pixDst->Blue = (byte)(B * 255.0 + 0.5);
									pixDst->Green = (byte)(G * 255.0 + 0.5);
									pixDst->Red = (byte)(R * 255.0 + 0.5);
									pixDst->Alpha = (byte)(a * 255.0 + 0.5);
								}
							}
						}

					}

					// A negative AdditiveOpacity selects a per-pixel opacity taken from the
					// brightest additive channel; otherwise that one fixed opacity is used.
					if (this.AdditiveOpacity < 0)
					{
						//Colorize. Placing here instead of a separate loop because it would require an extra array traverse, and possibly extra allocation.
						for (int pix = 0; pix < numPixels; pix += sizeof(Pbgra32Pixel))
						{
							Pbgra32Pixel* pixAdditive = (Pbgra32Pixel*)&(pAdditivePixels[pix]);
							Pbgra32Pixel* pixOutput = (Pbgra32Pixel*)&(pOutputPixels[pix]);

							Ri = pixAdditive->Red / 255.0;
							Bi = pixAdditive->Blue / 255.0;
							Gi = pixAdditive->Green / 255.0;
							// Brightest channel as coverage: an additive pixel of (0, 128, 255)
							// covers fully, a black one not at all.
							Ai = Math.Max(Ri, Math.Max(Gi, Bi));

							a = pixOutput->Alpha / 255.0;
							R = pixOutput->Red / 255.0;
							B = pixOutput->Blue / 255.0;
							G = pixOutput->Green / 255.0;

							a = Ai + (1.0 - Ai) * a;
							R = Ri + (1.0 - Ai) * R;
							B = Bi + (1.0 - Ai) * B;
							G = Gi + (1.0 - Ai) * G;

							if (R > 1.0)
								R = 1.0;

							if (B > 1.0)
								B = 1.0;

							if (G > 1.0)
								G = 1.0;

							//Update the output. Start with native treatment.
							if (a == 0)
							{
								pixOutput->Blue = 0;
								pixOutput->Green = 0;
								pixOutput->Red = 0;
								pixOutput->Alpha = 0;
							}
							else
							{
								// The colour is already premultiplied, so it is stored as is in
								// the Pbgra32 buffer.
								pixOutput->Blue = (byte)(B * 255.0 + 0.5);
								pixOutput->Green = (byte)(G * 255.0 + 0.5);
								pixOutput->Red = (byte)(R * 255.0 + 0.5);
								pixOutput->Alpha = (byte)(a * 255.0 + 0.5);
							}
						}
					}
					else
					{
						//Common AdditiveOpacity
						//Colorize. Placing here instead of a separate loop because it would require an extra array traverse, and possibly extra allocation.
						for (int pix = 0; pix < numPixels; pix += sizeof(Pbgra32Pixel))
						{
							Pbgra32Pixel* pixAdditive = (Pbgra32Pixel*)&(pAdditivePixels[pix]);
							Pbgra32Pixel* pixOutput = (Pbgra32Pixel*)&(pOutputPixels[pix]);

							Ri = pixAdditive->Red / 255.0;
							Bi = pixAdditive->Blue / 255.0;
							Gi = pixAdditive->Green / 255.0;

							// Any non-black additive pixel gets the fixed opacity; black additive
							// pixels leave the output unchanged.
							if (Ri > 0 || Bi > 0 || Gi > 0)
								Ai = this.AdditiveOpacity;
							else
								Ai = 0.0;

							a = pixOutput->Alpha / 255.0;
							R = pixOutput->Red / 255.0;
							B = pixOutput->Blue / 255.0;
							G = pixOutput->Green / 255.0;

							a = Ai + (1.0 - Ai) * a;
							// Here the additive colour is straight, so it is scaled by Ai itself;
							// e.g. Ai 0.5, Ri 1, R 0.2 gives 0.6.
							R = Ai * Ri + (1.0 - Ai) * R;
							B = Ai * Bi + (1.0 - Ai) * B;
							G = Ai * Gi + (1.0 - Ai) * G;

							if (R > 1.0)
								R = 1.0;

							if (B > 1.0)
								B = 1.0;

							if (G > 1.0)
								G = 1.0;

							//Update the output. Start with native treatment.
							if (a == 0)
							{
								pixOutput->Blue = 0;
								pixOutput->Green = 0;
								pixOutput->Red = 0;
								pixOutput->Alpha = 0;
							}
							else
							{
								// As in the per-pixel branch there is no division by alpha, so
								// the stored colour stays premultiplied.
								pixOutput->Blue = (byte)(B * 255.0 + 0.5);
								pixOutput->Green = (byte)(G * 255.0 + 0.5);
								pixOutput->Red = (byte)(R * 255.0 + 0.5);
								pixOutput->Alpha = (byte)(a * 255.0 + 0.5);
							}
						}
					}
				}
			}

			//Done looping!
			return outputPixels;
		}

		//This function should only be used to check the functional correctness of the shader.
		internal BitmapSource GetOutputBitmapSource()
		{
			//Should be pBGRa32
			return BitmapSource.Create(width, height, WPF_DPI_X, WPF_DPI_Y, PixelFormats.Pbgra32, null, outputPixels, stride);
		}
	}
}
