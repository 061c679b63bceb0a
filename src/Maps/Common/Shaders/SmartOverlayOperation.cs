using System;
using System.Threading;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Maps.Common.Shaders
{
	/// <summary>
	/// Two-sampler pixel shader: register 0 is the element being drawn, register 1 the overlay
	/// brush.
	/// </summary>
	class SmartOverlayEffect : ShaderEffect
	{
		public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(SmartOverlayEffect), 0);
		public static readonly DependencyProperty OverlayProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Overlay", typeof(SmartOverlayEffect), 1);

		//Make sure there are no crossthread access to WPF components,
		//also keep one instance of the effect per thread.
		static ThreadLocal<PixelShader> shader
			= new ThreadLocal<PixelShader>(() => new PixelShader { UriSource = new Uri("pack://application:,,,/Maps.Common;component/Shaders/SmartOverlay.ps") });

		public SmartOverlayEffect()
		{
			this.PixelShader = shader.Value;
		}
		public void Cleanup()
		{
			this.Input = null;
			this.Overlay = null;
			// Releasing both brushes and the shader drops the bitmaps held by this effect after
			// each render.
			this.PixelShader = null;
		}
		public void UpdateShaderValues()
		{
			this.UpdateShaderValue(InputProperty);
			this.UpdateShaderValue(OverlayProperty);
		}

		public Brush Input
		{
			get { return (Brush)this.GetValue(InputProperty); }
			set { this.SetValue(InputProperty, value); }
		}
		public Brush Overlay
		{
			get { return (Brush)this.GetValue(OverlayProperty); }
			set { this.SetValue(OverlayProperty, value); }
		}
	}


	/// <summary>
	/// Renders a base image through SmartOverlayEffect on a single dedicated STA thread, since the
	/// WPF objects here belong to that thread.
	/// </summary>
	public sealed class SmartOverlayShader : IDisposable
	{
		private readonly Maps.Common.Utils.StaDedicatedThreadTaskScheduler staTaskScheduler;

		private const double WPF_DPI_X = 96.0;
		private const double WPF_DPI_Y = 96.0;
		private Image img;
		private Viewbox viewbox;
		private SmartOverlayEffect effect;
		private RenderTargetBitmap outputBitmap;
		private WriteableBitmap writableBaseImage;
		private WriteableBitmap writableOverlay;

		public SmartOverlayShader(System.Drawing.Size imageSize)
		{
			staTaskScheduler = new Maps.Common.Utils.StaDedicatedThreadTaskScheduler();

			//All the following initializations need to be done on STA.
			RunOnStaThread(() =>
				{
					this.img = new Image()
					{
						Stretch = Stretch.None,
						Width = imageSize.Width,
						Height = imageSize.Height,
					};

					this.viewbox = new Viewbox
					{
						Stretch = Stretch.None,
						Child = img
					};

					// Measure and Arrange are called by hand because the viewbox is never shown in
					// a window, and without layout Render would produce an empty image.
					this.viewbox.Measure(new System.Windows.Size(img.Width, img.Height));
					this.viewbox.Arrange(new Rect(0, 0, img.Width, img.Height));

					this.writableBaseImage = new WriteableBitmap(
						imageSize.Width, imageSize.Height,
						WPF_DPI_X, WPF_DPI_Y,
						PixelFormats.Pbgra32,
						null);

					this.writableOverlay = new WriteableBitmap(
						imageSize.Width, imageSize.Height,
						WPF_DPI_X, WPF_DPI_Y,
						PixelFormats.Pbgra32,
						null);

					//Main output buffer
					outputBitmap = new RenderTargetBitmap(
						imageSize.Width, imageSize.Height,
						WPF_DPI_X, WPF_DPI_Y,
						PixelFormats.Pbgra32);
				});
		}
		
		/// <summary>
		/// Run the effect, result output to the result bitmap.
		/// The effect forces the pixel format to Pbgra32 if it is different, best to make sure they are the same to begin with,
		/// otherwise there may be a performance hit or differences in bit output.</summary>
		/// <param name="baseImage">Background grayscale</param>
		/// <param name="overlay">Channel-mixed output to smart-overlay atop background</param>
		public void Run(System.Drawing.Bitmap baseImage, System.Drawing.Bitmap overlay, System.Drawing.Bitmap result)
		{
			RunOnStaThread(() =>
			{
				Maps.Common.Utils.ImageUtilities.CopyToBitmapSource(baseImage, this.writableBaseImage);
				Maps.Common.Utils.ImageUtilities.CopyToBitmapSource(overlay, this.writableOverlay);

				this.img.Source = this.writableBaseImage;

				// A fresh effect is made per run; Input is left unset, so WPF uses the image it is
				// attached to as the sampler.
				effect = new SmartOverlayEffect();
				effect.Overlay = new ImageBrush(this.writableOverlay);

				effect.VerifyAccess();
				// Pushes the sampler values to the shader before rendering.
				effect.UpdateShaderValues();
				img.Effect = effect;

				this.viewbox.UpdateLayout();
				// Clearing first keeps pixels from the previous run out of this output.
				this.outputBitmap.Clear();
				this.outputBitmap.Render(this.viewbox);

				Maps.Common.Utils.ImageUtilities.CopyToBitmap(this.outputBitmap, result);

				// Detaching and clearing afterwards keeps the controls from holding this run's
				// bitmaps.
				img.Effect = null;
				effect.Cleanup();
				effect = null;

				this.img.Source = null;
			});
		}

		private void RunOnStaThread(Action action)
		{
			// Blocks the caller until the action finishes. Exceptions come back wrapped in
			// AggregateException.
			System.Threading.Tasks.Task.Factory.StartNew(action, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskCreationOptions.None, staTaskScheduler).Wait();
		}

		#region IDisposable
		public void Dispose()
		{
			this.staTaskScheduler.Dispose();
		}
		#endregion
	}
}
