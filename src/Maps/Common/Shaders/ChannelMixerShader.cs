/*
 * Blends a list of image sources into one Pbgra32 bitmap on the GPU by attaching a
 * ChannelMixerEffect to an offscreen Image and rendering it into a RenderTargetBitmap. Run sorts
 * the sources, blends the first three in one pass, then feeds each previous result back in as the
 * first input of a following pass together with up to two new sources. The Image, Viewbox and
 * output bitmap are built once in the constructor and reused by every pass. Only one Run call uses
 * a given effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Maps.Common.Shaders
{
    // Uses ChannelMixerEffect to update colors in an image blending any number of channels together.  Has flags to
    // automatically handle additive or subtractive blending.

    // To use: set the Src properties and call Run().  The output is in the "Output" property.
    public class ChannelMixerShader
    {
        /// <summary>
        /// WPF device-independent units are 1/96 inch, so these are the reference DPIs for turning
        /// layout size into pixel size.
        /// </summary>
        private const double WPF_DPI_X = 96.0, WPF_DPI_Y = 96.0;
        private int width;
        private int height;
        private double dpiX = WPF_DPI_X;
        private double dpiY = WPF_DPI_Y;
        /// <summary>
        /// Matches the effect's three inputs (Input1 from the Image, plus Input2 and Input3). Later
        /// passes add at most two new sources, because one slot holds the previous result.
        /// </summary>
        private readonly int maxChannelsPerPass = 3;

        IList<ChannelMixerSource> sources = new List<ChannelMixerSource>();
        private readonly bool useTrueAdditiveOpaqueBlending;

        public ChannelMixerShader(int width, int height, double dpiX, double dpiY, bool useTrueAdditiveOpaqueBlending = false)
        {
            this.height = height;
            this.width = width;
            this.dpiX = dpiX;
            this.dpiY = dpiY;
            this.useTrueAdditiveOpaqueBlending = useTrueAdditiveOpaqueBlending;
            // The image is where the gpu effect gets registered
            this.img = new Image();
            img.Stretch = System.Windows.Media.Stretch.None;
            img.Width = width;
            img.Height = height;

            // The viewbox actually forces the layer system to update the image.
            this.viewbox = new Viewbox();
            viewbox.Stretch = System.Windows.Media.Stretch.None;
            viewbox.Child = img;
            // Measure and Arrange are done here so the Viewbox has a size before it is rendered.
            viewbox.Measure(new Size(img.Width, img.Height));
            viewbox.Arrange(new Rect(0, 0, img.Width, img.Height));

            // This is where the output gets stored. It is scaled according to dpi so it gets stored as a high res image
            this.outputBitmap = new RenderTargetBitmap(
                (int)(img.Width * dpiX/WPF_DPI_X), (int)(img.Height * dpiY/WPF_DPI_Y), dpiX, dpiY, PixelFormats.Pbgra32);
        }

        /// <summary>
        /// Callers fill this list before calling Run. Run reads it through SortSources and does not
        /// change it.
        /// </summary>
        public IList<ChannelMixerSource> Sources
        {
            get { return sources; }
        }

        private Image img;
        private Viewbox viewbox;
        private ChannelMixerEffect effect;
        private RenderTargetBitmap outputBitmap;

        /// <summary>
        /// Run swaps the buffers between passes, so this always returns the bitmap written by the
        /// most recent pass.
        /// </summary>
        public BitmapSource Output { get { return outputBitmap; } }


        static void Swap<T>(ref T object1, ref T object2)
        {
            T temp = object1;
            object1 = object2;
            object2 = temp;
        }

        /// <summary>
        /// Passes needed for n sources are 1 + ceil((n - 3) / 2) when n &gt; 3. For example, with 6
        /// sources, pass one blends 0..2, the pass at i=3 blends the previous result with sources 3
        /// and 4, and the pass at i=5 blends it with source 5.
        /// </summary>
        public void Run(double additiveOpacity = -1)
        {
            if (Sources.Count == 0)
                throw new Exception("Shader must have at least one source assigned.");

            this.effect = new ChannelMixerEffect(useTrueAdditiveOpaqueBlending);
            this.effect.AdditiveOpacity = additiveOpacity;
            var sortedSources = SortSources();

            // The second buffer is created only when more than three sources need a second pass.
            var temporaryOutputBitmap = (RenderTargetBitmap)null;
            Blend(sortedSources.GetRange(0, Math.Min(maxChannelsPerPass, sortedSources.Count)));

            for (int i = maxChannelsPerPass; i < sortedSources.Count; i += maxChannelsPerPass - 1)
            {
                if (temporaryOutputBitmap == null)
                {
                    temporaryOutputBitmap = new RenderTargetBitmap(
                        (int)(img.Width * dpiX / WPF_DPI_X), (int)(img.Height * dpiY / WPF_DPI_Y), dpiX, dpiY, PixelFormats.Pbgra32);
                }

                // Our true output buffer should have the previous output buffer.
                Swap(ref temporaryOutputBitmap, ref outputBitmap);

                // Create a fake first source with the previous output

                var orderedSoures = new List<ChannelMixerSource>();
                bool firstIsOutput = true;
                // If the first operation was subtraction
                var firstOperationIsSubtractive = sortedSources.GetRange(0, i).Count(x => !x.Additive) > 0;
                // The previous result goes in at full opacity. It is marked Additive when any
                // source already blended was subtractive.
                orderedSoures.Add(new ChannelMixerSource()
                {
                    BitmapSource = temporaryOutputBitmap,
                    IsVisible = true,
                    Opacity = 1.0,
                    Additive = firstOperationIsSubtractive
                });

                // The count is clamped so the last pass takes only the remaining sources.
                orderedSoures.AddRange(sortedSources.GetRange(i, Math.Min(maxChannelsPerPass - 1, sortedSources.Count - i)));
                Blend(orderedSoures, firstIsOutput);
            }

            // The effect is released after every pass, and a new one is built on the next Run.
            effect.Cleanup();
            effect = null;
            temporaryOutputBitmap = null;
        }

        private void Blend(List<ChannelMixerSource> orderedSources, bool firstIsOutput = false)
        {
            // Blend accepts at most three sources. The first source feeds the Image itself, so it
            // becomes the effect's implicit input.
            if (orderedSources.Count > maxChannelsPerPass)
                throw new InvalidOperationException(String.Format("Shader can only blend {0} channels as a time.", maxChannelsPerPass));

            img.Source = orderedSources[0].BitmapSource;
            this.effect.FirstIsOutput = firstIsOutput ? 1 : 0;
            effect.Additive1 = orderedSources[0].Additive ? 1 : 0;

            // A hidden source still takes its slot but contributes at opacity 0.
            if (orderedSources[0].IsVisible)
                effect.Opacity1 = orderedSources[0].Opacity;
            else
                effect.Opacity1 = 0;

            for (int i = 1; i < orderedSources.Count; ++i)
            {
                var src = orderedSources[i];
                // The second and third sources reach the shader as brushes on the effect's extra
                // sampler inputs.
                var brush = new ImageBrush(src.BitmapSource);

                switch (i)
                {
                    case 1:
                        this.effect.Input2 = brush;
                        effect.Additive2 = orderedSources[i].Additive ? 1 : 0;
                        if (orderedSources[i].IsVisible)
                            effect.Opacity2 = orderedSources[i].Opacity;
                        else
                            effect.Opacity2 = 0;
                        break;
                    case 2:
                        this.effect.Input3 = brush;
                        effect.Additive3 = orderedSources[i].Additive ? 1 : 0;
                        if (orderedSources[i].IsVisible)
                            effect.Opacity3 = orderedSources[i].Opacity;
                        else
                            effect.Opacity3 = 0;
                        break;
                    default:
                        throw new ArgumentException("Too many inputs to ChannelMixerShader");
                }
            }

            // Tells the shader how many of its three inputs are valid on this pass.
            effect.NumInputs = orderedSources.Count;

            // Throws if Run is called from a thread other than the one that owns the effect.
            effect.VerifyAccess();

            effect.UpdateShaderValues();
            img.Effect = effect;

            // Update the layout
            viewbox.UpdateLayout();

            // Run the rendering
            outputBitmap.Clear();
            // Clear is called first so pixels from an earlier pass do not show through transparent
            // areas.
            outputBitmap.Render(viewbox);

            // The effect and source are detached so the next pass starts from an empty Image.
            img.Effect = null;
            img.Source = null;
        }

        // Reorder so all Additive sources go first. 
        private List<ChannelMixerSource> SortSources()
        {
            var src = new List<ChannelMixerSource>(Sources.Count);
            src.AddRange(Sources.Where(s => s.Additive));
            // Reverse the ordering for subtractive
            src.AddRange(Sources.Where(s => !s.Additive).Reverse());
            return src;
        }
    }
}
