using System.IO;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using OpenCvSharp;


namespace Maps.Common.OpenCV
{
    public interface IOpenCV
    {
        /// <summary>
        /// Calculate offset between two images using feature matching
        /// </summary>
        /// <param name="patternImageFile">Path to pattern image file</param>
        /// <param name="searchImageFile">Path to search image file</param>
        /// <param name="featureCount">Number of features to use to find offset</param>
        /// <param name="patchSize">squared patch size</param>
        /// <returns>Calculated Offset</returns>
        ImageOffset MatchFeatureAndOverwrite(string patternImageFile, string searchImageFile, int featureCount, int patchSize);

        /// <summary>
        /// Calculate offset between two images using phase correlation
        /// </summary>
        /// <param name="patternImageFile">Path to pattern image file</param>
        /// <param name="searchImageFile">Path to search image file</param>
        /// <returns>Calculated Offset</returns>
        /// <remarks>This method is suitable ONLY when the tow frames - pattern(Template) and search(Input)
        /// - are going to be displaced by shifting. I.e. the pixels of the common areas of the frames 
        /// coincide (are equal by value or very close to each other). In other words,  the translation 
        /// is completely described by shifts (i.e. x and y arguments). No scaling, rotation or even distortion 
        /// apart from the plain offset.  
        /// </remarks>
        System.Windows.Point PhaseCorrelate(string patternImageFile, string searchImageFile);

        /// <summary>
        /// Rotate image in a way that image size was preserved. Pixels on four sides of the image could be lost
        /// </summary>
        /// <param name="imageFile">Image file</param>
        /// <param name="rotationDegrees">Degrees to rotate</param>
        void RotateImage(string imageFile, double rotationDegrees);

        /// <summary>
        /// Rotate image in a way that none of the image pixel was lost, image size was enlarged to house 
        /// all pixels. Background of the rotated image is filled with value of border wrap
        /// </summary>
        /// <param name="imageFile">Image file</param>
        /// <param name="rotationDegrees">Degrees to rotate</param>
        void RotateImageKeepData(string imageFile, double rotationDegrees);

        /// <summary>
        /// Merge image stack for z planes
        /// </summary>
        /// <param name="imageFiles">List of input focus</param>
        /// <param name="outputPath">Merged output image</param>

        void MergeFocusStack(List<string> imageFiles, string outputPath);

        /// <summary>
        /// Get image height and width
        /// </summary>
        /// <param name="imageFile">image file path</param>
        /// <returns>Image width, height in OpenCv Size representation</returns>
        Size GetImageSize(string imageFile);

        /// <summary>
        /// Increase image size by adding 0 valued pixels
        /// </summary>
        /// <param name="imageFile">Image to increase</param>
        /// <param name="targetSize">Target image size</param>
        /// <remarks><paramref name="targetSize"/>Must be larger in both dimensions</remarks>
        void BloatImage(string imageFile, Size targetSize);

        /// <summary>
        /// Resize image to target size
        /// </summary>
        /// <param name="imageFile">Image to resize</param>
        /// <param name="targetSize">Target image size</param>
        void ResizeImage(string imageFile, System.Drawing.Size targetSize);

        /// <summary>
        /// Convert a float image to 8 bit
        /// </summary>
        /// <param name="targetFilePath">File name to save result to</param>
        /// <param name="ptr">Pointer to source image pixel data</param>
        /// <param name="imageWidth">Image Width</param>
        /// <param name="imageHeight">Image Height</param>
        void ConvertFloatImageTo8Bit(string targetFilePath, IntPtr ptr, int imageWidth, int imageHeight);

        /// <summary>
        /// Convert a float image to 16 bit
        /// </summary>
        /// <param name="targetFilePath">File name to save result to</param>
        /// <param name="ptr">Pointer to source image pixel data</param>
        /// <param name="imageWidth">Image Width</param>
        /// <param name="imageHeight">Image Height</param>
        void ConvertFloatImageTo16Bit(string targetFilePath, IntPtr ptr, int imageWidth, int imageHeight);

        /// <summary>
        /// Convert a BGR image to grayscale and resize it
        /// </summary>
        /// <param name="targetImagFilePath">File Path to save output image to</param>
        /// <param name="byteValues">Byte array of source image pixel data</param>
        /// <param name="imageWidth">Source image width</param>
        /// <param name="imageHeight">Source image height</param>
        /// <param name="targetImageWidth">Target image width</param>
        /// <param name="targetImageHeight">Target image height</param>
        /// <param name="targetIs16Bit">True: 16 Bit Target Image; False: 8 Bit Target Image</param>
        void ConvertBgrImageToGrayscaleAndResize(string targetImagFilePath, byte[] byteValues, int imageWidth, 
            int imageHeight, int targetImageWidth, int targetImageHeight, bool targetIs16Bit);

        /// <summary>
        /// Load Image from file and resize it
        /// </summary>
        /// <param name="imageFilePath">File path to source image</param>
        /// <param name="targetImageWidth">Target image width</param>
        /// <param name="targetImageHeight">Target image height</param>
        /// <returns>Byte buffer of grayscale image</returns>
        byte[] LoadGrayscaleImageAndResize(string imageFilePath, int targetImageWidth, int targetImageHeight);

        /// <summary>
        /// Adjust image brightness and contrast
        /// </summary>
        /// <param name="targetImagFilePath">File path to output image</param>
        /// <param name="alpha">Contrast</param>
        /// <param name="beta">Brightness</param>
        void AdjustBrightnessAndContrast(string targetImagFilePath, Double alpha, Double beta);

        /// <summary>
        /// Opens a grayscale or BGR image from a memory stream and saves it to a temporary file.
        /// </summary>
        /// <param name="memorySteam">Memory stream with image data</param>
        /// <returns>Path to tamporary file containing image data</returns>
        string OpenImageFromStream(Stream memorySteam);

        /// <summary>
        /// Adjust Pixels in 16 Bit Grayscale Images
        /// </summary>
        /// <param name="sourceImagePath">Source Image Path</param>
        /// <param name="adjustPixelFunc">Function to adjust pixel value</param>
        /// <param name="targetImagePath">(optional)Target Image Path; if null than source Image will be changed</param>
        void Adjust16bitImage(string sourceImagePath, Func<ushort, ushort> adjustPixelFunc, 
            string targetImagePath = null);
    }
}
