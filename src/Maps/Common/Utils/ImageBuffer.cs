/*
 * Holds raw pixel rows in unmanaged memory that is either allocated and owned here or wrapped from
 * a caller's pointer. TryConvertTo changes the dimensions, stride or format in place without
 * moving any bytes. This is allowed only for owned buffers whose total size or bits per pixel stay
 * the same. Dispose or the finalizer frees owned memory, and a wrapped pointer is never freed
 * here.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace Maps.Common.Utils
{
	//Класс для работы с неуправляемой памятью, хранящий изображения
	public class ImageBuffer : IDisposable
	{
		/// <summary>
		/// Allocates an owned buffer with the source's size and format, then copies every row into
		/// it using the buffer's own stride.
		/// </summary>
		public static ImageBuffer FromBitmapSource(BitmapSource srcBitmap)
		{
			ImageBuffer result = new ImageBuffer(srcBitmap.PixelHeight,
				srcBitmap.PixelWidth, srcBitmap.Format);

			Int32Rect rect = new Int32Rect(0, 0, srcBitmap.PixelWidth, srcBitmap.PixelHeight);
			srcBitmap.CopyPixels(rect, result.Buffer, result.Size, result.Stride);
			return result;
		}

		public ImageBuffer(int height, int width, PixelFormat format)
		{
			this.height = height;
			this.width = width;
			this.format = format;
			this.stride = ImageUtilities.GetStride(width, format);
			// Allocates height * stride bytes, the same product that Size returns and that
			// FromBitmapSource passes to CopyPixels.
			this.buffer = Marshal.AllocHGlobal(height * stride);
			bufferFromOutside = false;
		}

		public ImageBuffer (IntPtr buffer, int stride, int height, int width, PixelFormat format)
		{
			this.buffer = buffer;
			this.stride = stride;
			this.height = height;
			this.width = width;
			this.format = format;
			bufferFromOutside = true;
		}

		/// <summary>
		/// Only the total byte count is checked: the new stride times the new height must equal the
		/// current Size.
		/// </summary>
		public bool CanBeConvertedTo(int height, int width, PixelFormat format)
		{
			//зависимый буфер не может быть преобразован в другой формат
			if (bufferFromOutside) return false;
			int newSize = ImageUtilities.GetStride(width, format) * height;
			return Size == newSize;
		}

		public bool CanBeConvertedTo(PixelFormat format)
		{
			//зависимый буфер не может быть преобразован в другой формат
			if (bufferFromOutside) return false;
			// Equal bits per pixel keeps each pixel's byte width. For example, a 32-bit BGR buffer
			// can be relabeled as 32-bit BGRA.
			return this.format.BitsPerPixel == format.BitsPerPixel;
		}

		public bool TryConvertTo(int height, int width, PixelFormat format)
		{
			//зависимый буфер не может быть преобразован в другой формат
			if (!CanBeConvertedTo(height, width ,format)) return false;
			this.height = height; this.width = width; this.format = format;
			// The stride is recomputed from the new width, and because the size check passed,
			// height * stride still matches the allocation.
			this.stride = ImageUtilities.GetStride(width, format);
			return true;
		}

		public bool TryConvertTo(PixelFormat format)
		{
			//зависимый буфер не может быть преобразован в другой формат
			if (!CanBeConvertedTo(format)) return false;
			this.format = format;
			return true;
		}

		public BitmapSource ToBitmapSource()
		{
			return ImageUtilities.GetBitmapSource(this);
		}
		
		public int Height
		{
			get
			{
				return height;
			}
		}

		public int Width
		{
			get
			{
				return width;
			}
		}

		public int Stride
		{
			get
			{
				return stride;
			}
		}

		public PixelFormat Format
		{
			get
			{
				return format;
			}
		}

		public IntPtr Buffer
		{
			get
			{
				return buffer;
			}
		}

		public int Size
		{
			get
			{
				return height * stride;
			}
		}

 		public void Dispose()
		{
			if (!disposed)
			{
				OnDispose(true);
				disposed = true;
				GC.SuppressFinalize(this);
			}
		}

		protected virtual void OnDispose(bool disposing)
		{
			// Wrapped memory belongs to the caller and is left alone. Zeroing the pointer makes a
			// second call do nothing.
			if (buffer != IntPtr.Zero && !bufferFromOutside) Marshal.FreeHGlobal(buffer);
			buffer = IntPtr.Zero;
		}

		~ImageBuffer()
		{
			OnDispose(false);
		}

		private int height, width, stride;
		private PixelFormat format;
		private IntPtr buffer;
		private bool bufferFromOutside;
		private bool disposed;
	};
}
