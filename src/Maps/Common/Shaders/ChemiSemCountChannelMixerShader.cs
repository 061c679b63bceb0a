/*
 * Mixes several premultiplied Pbgra32 layers into one image buffer. Run splits the sources into
 * additive and non-additive groups, each sorted by DisplayOrder. It composites each group with the
 * "over" rule into its own buffer: additive layers go into a transparent buffer, and non-additive
 * layers go into an opaque black output. Each layer's colour is scaled by its MaxValue metadata
 * relative to the largest in its group. A last pass lays the additive result over the output with
 * a screen-style blend whose weights depend on whether any non-additive source exists. Both
 * buffers are fields reused by every call, and Run returns the output buffer itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Globalization;

namespace Maps.Common.Shaders
{
	internal class ChemiSemCountChannelMixerShader : IChannelMixerShader
	{
		private const double WPF_DPI_X = 96.0;
		private const double WPF_DPI_Y = 96.0;
		private const string MaxValueKey = "MaxValue";

		private int width;
		private int height;
		private int stride;
		private byte[] additivePixels;
		private byte[] outputPixels;
		private byte[] sourcePixels;
		private double dpiX = WPF_DPI_X;
		private double dpiY = WPF_DPI_Y;

		public int Stride { get { return stride; } }

		public ChemiSemCountChannelMixerShader(int width, int height, double dpiX, double dpiY)
		{
			this.height = height;
			this.width = width;
			this.dpiX = dpiX;
			this.dpiY = dpiY;
			// Four bytes per pixel, so for width 100 the stride is (3200 + 7) / 8 = 400 bytes; the
			// buffers are sized once here, so each Run overwrites the array an earlier Run
			// returned.
			this.stride = (width * PixelFormats.Pbgra32.BitsPerPixel + 7) / 8;
			this.additivePixels = new byte[height * stride];
			this.outputPixels = new byte[height * stride];
		}

		public byte[] Run(IList<ChannelMixerSource> sources)
		{
			if (sources.Count == 0)
				throw new ArgumentException("Shader must have at least one source assigned.");

			IList<ChannelMixerSource> additiveSources
				= sources.Where(s => s.Additive)
				.OrderBy(s => s.DisplayOrder)
				.ToList();

			IList<ChannelMixerSource> nonAdditiveSources
				= sources.Where(s => !s.Additive)
				.OrderBy(s => s.DisplayOrder)
				.ToList();

			//alpha loop, then colors loop...
			IList<ChannelMixerSource>[] sourceGroups
				= new IList<ChannelMixerSource>[] 
					{ additiveSources, nonAdditiveSources };

			// This is a byte count, not a pixel count; the loops step one Pbgra32Pixel at a time.
			// Every SourcePixels array must hold at least this many bytes in the same layout, and
			// an empty array throws at the fixed statement.
			int numPixels = outputPixels.Length;

			//Temporaries.
			double a = 1.0;
			double r = 0.0;
			double g = 0.0;
			double b = 0.0;
			double ai = 1.0;
			double ri = 0.0;
			double bi = 0.0;
			double gi = 0.0;

			ChannelMixerSource source;

			unsafe
			{
				fixed (byte* pAdditivePixels = &additivePixels[0],
					pOutputPixels = &outputPixels[0])
				{

					// Prepare the output image
					for (int pix = 0; pix < numPixels; pix += sizeof(Pbgra32Pixel))
					{
						Pbgra32Pixel* pixAdditive = (Pbgra32Pixel*)&(pAdditivePixels[pix]);
						pixAdditive->Alpha = 0;
						pixAdditive->Red = 0;
						pixAdditive->Green = 0;
						pixAdditive->Blue = 0;

						// The output starts opaque black, so non-additive layers are composited
						// over black, while the additive buffer starts fully transparent.
						Pbgra32Pixel* pixOutput = (Pbgra32Pixel*)&(pOutputPixels[pix]);
						pixOutput->Alpha = 255;
						pixOutput->Red = 0;
						pixOutput->Green = 0;
						pixOutput->Blue = 0;
					}

					//Should be in the same order as the groups.
					byte*[] pixelsForGroup = new byte*[] { pAdditivePixels, pOutputPixels }; 

					for (int i = 0; i < 2; i++)
					{
						IList<ChannelMixerSource> group = sourceGroups[i];
						byte* pixels = pixelsForGroup[i];
						// A missing MaxValue counts as 1; the text is parsed with the invariant
						// culture, so text that is not a number makes float.Parse throw.
						IList<float> list
							= group.Select(s => (s.Metadata != null && s.Metadata.ContainsKey(MaxValueKey)) ?
								float.Parse(s.Metadata[MaxValueKey], CultureInfo.InvariantCulture) : 1.0f).ToList();
						// The 0.001 floor keeps normF from dividing by zero. For example,
						// MaxValues 50 and 200 give maxMax 200, so normF is 0.25 and 1.0.
						float maxMax = list.Count > 0 ? Math.Max(list.Max(), 0.001f) : 1.0f;

						for (int j = 0; j < group.Count; j++)
						{
							source = group[j];
							sourcePixels = source.SourcePixels;
							float normF = list[j] / maxMax;

							fixed (byte* pSource = &sourcePixels[0])
							{
								for (int pix = 0; pix < numPixels; pix += sizeof(Pbgra32Pixel))
								{
									Pbgra32Pixel* pixSrc = (Pbgra32Pixel*)&(pSource[pix]);
									Pbgra32Pixel* pixDst = (Pbgra32Pixel*)&(pixels[pix]);

									a = pixDst->Alpha / 255.0;
									r = pixDst->Red / 255.0;
									b = pixDst->Blue / 255.0;
									g = pixDst->Green / 255.0;

									//Source
									ai = pixSrc->Alpha / 255.0;
									// Only the colour channels are scaled and alpha is not, so a
									// low-MaxValue layer covers just as much but adds a dimmer
									// colour.
									ri = normF * pixSrc->Red / 255.0;
									bi = normF * pixSrc->Blue / 255.0;
									gi = normF * pixSrc->Green / 255.0;

									a = ai + (1.0 - ai) * a;
									r = ri + (1.0 - ai) * r;
									b = bi + (1.0 - ai) * b;
									g = gi + (1.0 - ai) * g;

									if (r > 1.0)
										r = 1.0;

									if (b > 1.0)
										b = 1.0;

									if (g > 1.0)
										g = 1.0;

									pixDst->Blue = (byte)(b * 255.0 + 0.5);
									pixDst->Green = (byte)(g * 255.0 + 0.5);
									pixDst->Red = (byte)(r * 255.0 + 0.5);
									pixDst->Alpha = (byte)(a * 255.0 + 0.5);
								}
							}
						}
					}

					// p is only ever 0.5 or 1.0, so wp is always 1. wc is 1 when any non-additive
					// source exists and 0 when none does, which drops the output's colour out of
					// the blend.
					double p  = nonAdditiveSources.Count > 0 ? 0.5 : 1.0;
					double wp = (p < 0.5) ? (2.0 * p) : 1.0; //Signal weight
					double wc = (p < 0.5) ? 1.0 : 2.0 * (1.0 - p); //Color weight

					for (int pix = 0; pix < numPixels; pix += sizeof(Pbgra32Pixel))
					{
						Pbgra32Pixel* pixAdditive = (Pbgra32Pixel*)&(pAdditivePixels[pix]);
						Pbgra32Pixel* pixOutput = (Pbgra32Pixel*)&(pOutputPixels[pix]);

						ri = pixAdditive->Red / 255.0;
						bi = pixAdditive->Blue / 255.0;
						gi = pixAdditive->Green / 255.0;

						double max3 = Math.Max(ri, Math.Max(gi, bi));
						double min3 = Math.Min(ri, Math.Min(gi, bi));

						ai = max3;

						a = pixOutput->Alpha / 255.0;
						r = pixOutput->Red / 255.0;
						b = pixOutput->Blue / 255.0;
						g = pixOutput->Green / 255.0;

						// Grey or black additive pixels (all channels equal) are skipped and keep
						// the output unchanged; this also avoids dividing by max3 - min3 = 0.
						if (max3 != min3)
						{
							double max3RGB = Math.Max(r, Math.Max(g, b)); //Max of the lut-returned RGB, which is typically the saturation.
																		  //Weight...
							max3RGB = (max3RGB * wc) + (0.0 * (1.0 - wc));
							// Q screens the output's brightest channel with 0.6 times the additive
							// signal. K simplifies to 0.6 * Yw / Q, so Q * K = 0.6 * Yw.
							double Yw = max3 * wp;
							//Screen blend mode.
							double Q = max3RGB + (1.0 - max3RGB) * Yw * 0.6;

							if (Q != 0)
							{
								double K = (max3RGB * Yw * 0.6 + (1.0 - max3RGB) * Yw * 0.6) / Q;
								a = ai + (1.0 - ai) * a;

								if (a == 0)
								{
									pixOutput->Blue = 0;
									pixOutput->Green = 0;
									pixOutput->Red = 0;
									pixOutput->Alpha = 0;
								}
								else
								{
									// The hue comes from the additive pixel and the output
									// contributes only through its brightest channel. Example:
									// additive (1, 0.5, 0) with output max 0.4 gives Q = 0.76, and
									// then r = 0.76, g = 0.46, b = 0.16.
									r = Q * (K * ((ri - min3) / (max3 - min3)) + (1.0 - K));
									b = Q * (K * ((bi - min3) / (max3 - min3)) + (1.0 - K));
									g = Q * (K * ((gi - min3) / (max3 - min3)) + (1.0 - K));

									b /= a;
									g /= a;
									r /= a;

									if (r > 1.0)
										r = 1.0;
									if (b > 1.0)
										b = 1.0;
									if (g > 1.0)
										g = 1.0;

									pixOutput->Blue = (byte)(b * 255.0 + 0.5);
									pixOutput->Green = (byte)(g * 255.0 + 0.5);
									pixOutput->Red = (byte)(r * 255.0 + 0.5);
									pixOutput->Alpha = (byte)(a * 255.0 + 0.5);
								}
							}
						}
					}
				}
			}

			return outputPixels;
		}
	}
}
