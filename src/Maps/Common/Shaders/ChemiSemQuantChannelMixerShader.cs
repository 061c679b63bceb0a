/*
 * Mixes premultiplied Pbgra32 layers like the count mixer: sources are grouped into additive and
 * non-additive and sorted by DisplayOrder. Each layer's colour is scaled by its MaxValue relative
 * to its group's largest, and the layers are composited with "over" into a transparent additive
 * buffer and an opaque black output. The final pass differs: every pixel is rewritten from the
 * additive colour plus a term from the output's brightest channel, weighted by whether
 * non-additive sources exist. Run returns the output field, which later calls overwrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Globalization;

namespace Maps.Common.Shaders
{
	internal class ChemiSemQuantChannelMixerShader : IChannelMixerShader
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

		public ChemiSemQuantChannelMixerShader(int width, int height, double dpiX, double dpiY)
		{
			this.height = height;
			this.width = width;
			this.dpiX = dpiX;
			this.dpiY = dpiY;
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

			// This counts bytes; the loops move one Pbgra32Pixel per step, and each source's
			// SourcePixels must cover this length.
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

						// The output starts as opaque black so the non-additive layers land on
						// black, and the additive buffer starts transparent.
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
						IList<float> list
							= group.Select(s => (s.Metadata != null && s.Metadata.ContainsKey(MaxValueKey)) ?
								float.Parse(s.Metadata[MaxValueKey], CultureInfo.InvariantCulture) : 1.0f).ToList();
						// The floor of 0.001 guards the division below. MaxValues 10 and 40 give
						// normF 0.25 and 1.0, and a source without MaxValue counts as 1.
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
									// Alpha is left unscaled, so MaxValue dims a layer's colour
									// without changing its coverage.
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

					// p is 0.5 or 1.0, so wp is always 1. wc is 1 with at least one non-additive
					// source and 0 without.
					double p = nonAdditiveSources.Count > 0 ? 0.5 : 1.0;
					double wp = (p < 0.5) ? (2.0 * p) : 1.0; //Signal weight
					double wc = (p < 0.5) ? 1.0 : 2.0 * (1.0 - p); //Color weight

					for (int pix = 0; pix < numPixels; pix += sizeof(Pbgra32Pixel))
					{
						Pbgra32Pixel* pixAdditive = (Pbgra32Pixel*)&(pAdditivePixels[pix]);
						Pbgra32Pixel* pixOutput = (Pbgra32Pixel*)&(pOutputPixels[pix]);

						ri = pixAdditive->Red * wp / 255.0;
						bi = pixAdditive->Blue * wp / 255.0;
						gi = pixAdditive->Green * wp / 255.0;

						ai = Math.Max(ri, Math.Max(gi, bi));

						a = pixOutput->Alpha / 255.0;
						r = pixOutput->Red / 255.0;
						b = pixOutput->Blue / 255.0;
						g = pixOutput->Green / 255.0;

						double max3RGB = Math.Max(r, Math.Max(g, b)); //Max of the lut-returned RGB, which is typically the saturation.
						// With wc = 0, KI = 1 and KII = 0, so the additive colour is copied as is.
						// With wc = 1, KI = M and KII = (1 - max) * M, where M is the output's
						// brightest channel.
						double KI = max3RGB + ((1.0 - max3RGB) * (1.0 - wc));
						double KII = ((1.0 - Math.Max(ri, Math.Max(gi, bi))) * max3RGB) * wc;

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
							// With wc = 1, each channel is M * (channel + 1 - max). For example, M
							// = 0.4 and additive (1, 0.5, 0) give (0.4, 0.2, 0), while a black
							// additive pixel becomes grey at 0.4 on every channel.
							r = (KI * ri) + KII;
							b = (KI * bi) + KII;
							g = (KI * gi) + KII;

							//Clamp.
							if (a > 1.0)
								a = 1.0;
							b /= a;
							g /= a;
							r /= a;

							if (r > 1.0)
								r = 1.0;
							if (b > 1.0)
								b = 1.0;
							if (g > 1.0)
								g = 1.0;

							//Update the output.
							pixOutput->Blue = (byte)(b * 255.0 + 0.5);
							pixOutput->Green = (byte)(g * 255.0 + 0.5);
							pixOutput->Red = (byte)(r * 255.0 + 0.5);
							pixOutput->Alpha = (byte)(a * 255.0 + 0.5);
						}
					}
				}
			}

			return outputPixels;
		}
	}
}
