/*
 * Wraps OpenCvSharp image operations, most of which read an image file, transform it and write the
 * result back to disk. MatchFeatureAndOverwrite aligns one image to another by detecting ORB
 * features, keeping ratio-tested brute-force matches and estimating a RANSAC partial affine
 * transform. It then rotates and shifts the search image to match and returns the offset it found.
 * Other members phase-correlate two images, rotate, pad, resize or re-level files, turn raw float
 * or BGR buffers into 8- or 16-bit grayscale files, and pass focus-stack merging to
 * ImageStackMerger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace Maps.Common.OpenCV
{
    public class OpenCV : IOpenCV
    {

        /// <summary>
        /// The file named patternImageFile is loaded as img_8bpp and supplies keypoints kp_1.
        /// searchImageFile is loaded as pattern_8bpp, supplies kp_2, and is the file this method
        /// overwrites with the realigned image.
        /// </summary>
        public ImageOffset MatchFeatureAndOverwrite(string patternImageFile, string searchImageFile, int featureCount, int patchSize)
        {
            using (var img_8bpp = Cv2.ImRead(patternImageFile, ImreadModes.Grayscale))
            using (var pattern_8bpp = Cv2.ImRead(searchImageFile, ImreadModes.Grayscale))
            using (var orb = ORB.Create(featureCount, 1.2f, 8, 31, 0, 2, ORBScoreType.Harris, patchSize, 20))
            {
                int MIN_MATCH_COUNT = 4;
                var kp_1 = orb.Detect(img_8bpp);

                using (var outArray = OutputArray.Create(new Mat(new List<int> { 32, kp_1.Length }, MatType.CV_32FC1)))
                {
                    // Compute can drop keypoints it cannot describe, so kp_1 is passed by ref to
                    // keep descriptor row i paired with kp_1[i].
                    orb.Compute(img_8bpp, ref kp_1, outArray);
                    using (var des_1 = outArray.GetMat())
                    {
                        var kp_2 = orb.Detect(pattern_8bpp);
                        using (var searchOutArray = OutputArray.Create(new Mat(new List<int> { 32, kp_2.Length }, MatType.CV_32FC1)))
                        {
                            orb.Compute(pattern_8bpp, ref kp_2, searchOutArray);


                            // des_1 is the query set, so each match's QueryIdx indexes kp_1 and
                            // its TrainIdx indexes kp_2, as used in the loop below.
                            var good = FindGoodMatches(searchOutArray, des_1);

                            // The test is strictly greater than MIN_MATCH_COUNT, so at least five
                            // ratio-tested matches are needed; with fewer, the exception below is
                            // thrown.
                            if (good.Count > MIN_MATCH_COUNT)
                            {
                                var source_points = new List<Point2f>();
                                var found_points = new List<Point2f>();
                                for (int i = 0; i < good.Count; i++)
                                {
                                    source_points.Add(kp_1[good[i].QueryIdx].Pt);
                                    found_points.Add(kp_2[good[i].TrainIdx].Pt);
                                }

                                var data = FindOffsetUsingRigidTransform_UpdateImage(source_points, found_points, pattern_8bpp);
                                // Item2 is the search image rotated and shifted into the pattern's
                                // frame, and it replaces the search file on disk.
                                Cv2.ImWrite(searchImageFile, data.Item2);
                                return data.Item1;
                            }

                            throw new Exception("Not enough good points to perform match.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the shift that Cv2.PhaseCorrelate finds between the pattern, placed in the
        /// centre of a canvas the size of the search image, and the search image itself.
        /// </summary>
        public System.Windows.Point PhaseCorrelate(string patternImageFile, string searchImageFile)
        {
            var pattern_8bpp = Cv2.ImRead(patternImageFile, ImreadModes.Grayscale);
            var search_8bpp = Cv2.ImRead(searchImageFile, ImreadModes.Grayscale);


            var pattern_32bpp = new Mat(pattern_8bpp.Size(), MatType.CV_32FC1);
            var search_32bpp = new Mat(search_8bpp.Size(), MatType.CV_32FC1);

            pattern_8bpp.ConvertTo(pattern_32bpp, MatType.CV_32F, 1, 0);
            search_8bpp.ConvertTo(search_32bpp, MatType.CV_32F, 1, 0);


            // Cv2.PhaseCorrelate needs two float inputs of the same size, so the pattern is copied
            // into a zero-filled canvas the size of the search image.
            var patternTemplateContained = new Mat(search_8bpp.Size(), MatType.CV_32FC1, new Scalar(0));
            Filters.SetImageDataInCenterOfOtherImage(pattern_32bpp, pattern_32bpp.Width, pattern_32bpp.Height, patternTemplateContained, patternTemplateContained.Width, patternTemplateContained.Height);

            // An empty window Mat means no Hanning window is applied; the response value is
            // computed but not returned.
            var hann = new Mat();
            double response;
            var centerShift = Cv2.PhaseCorrelate(patternTemplateContained, search_32bpp, hann, out response);

            return new System.Windows.Point(centerShift.X, centerShift.Y);
        }

        /// <summary>
        /// Rotates the image about its centre and keeps the original size, so corners that turn
        /// outside the frame are lost and uncovered areas become 0. Nearest-neighbour sampling
        /// keeps the original pixel values, and the file is overwritten.
        /// </summary>
        public void RotateImage(string imageFile, double rotationDegrees)
        {
            using (var image = Cv2.ImRead(imageFile, ImreadModes.Unchanged))
            {
                int oldH = image.Height;
                int oldW = image.Width;

                // The centre is taken between pixel centres, for example 49.5 for a width of 100.
                var center = new Point2f((float)(oldW - 1) / 2, (float)(oldH - 1) / 2);

                using (Mat affineTransform = Cv2.GetRotationMatrix2D(center, rotationDegrees, 1))
                using (Mat rotatedImage = new Mat(new List<int> { oldH, oldW }, image.Type()))
                {
                    var borderValue = new Scalar(0);

                    Cv2.WarpAffine(image, rotatedImage, affineTransform, new Size(oldW, oldH), InterpolationFlags.Nearest, BorderTypes.Constant, borderValue);
                    Cv2.ImWrite(imageFile, rotatedImage);
                }
            }
        }

        /// <summary>
        /// Rotates the image about its centre but enlarges the canvas to the rotated bounding box,
        /// so no content is cropped, and overwrites the file.
        /// </summary>
        public void RotateImageKeepData(string imageFile, double rotationDegrees)
        {
            using (var image = Cv2.ImRead(imageFile, ImreadModes.Unchanged))
            {
                int oldH = image.Height;
                int oldW = image.Width;

                var center = new Point2f((float)(oldW - 1) / 2, (float)(oldH - 1) / 2);

                using (Mat affineTransform = Cv2.GetRotationMatrix2D(center, rotationDegrees, 1))
                {
                    //  the image with can contained in a image with max width = width + height
                    //  the image height can be contained with the with content in a resized image with height of width + height

                    double cos = Math.Abs(affineTransform.At<double>(0, 0));
                    // With a scale of 1, elements (0,0) and (0,1) are cos and sin of the angle;
                    // their absolute values give the bounding box of the rotated frame.
                    double sin = Math.Abs(affineTransform.At<double>(0, 1));

                    // Example: a 100 by 50 image at 90 degrees has cos 0 and sin 1, giving
                    // newWidth 50 and newHeight 100; the int cast truncates fractional sizes.
                    int newWidth = (int)((oldH * sin) + (oldW * cos));
                    int newHeight = (int)((oldH * cos) + (oldW * sin));

                    // Moves the rotation centre to the centre of the new canvas; in the 90 degree
                    // example xOffset is 24.5 - 49.5 = -25 and yOffset is 49.5 - 24.5 = 25.
                    double xOffset = ((newWidth - 1) / 2d) - center.X;
                    double yOffset = ((newHeight - 1) / 2d) - center.Y;

                    double xPos = affineTransform.At<double>(0, 2);
                    xPos += xOffset;

                    double yPos = affineTransform.At<double>(1, 2);
                    yPos += yOffset;

                    affineTransform.Set(0, 2, xPos);
                    affineTransform.Set(1, 2, yPos);

                    using (Mat rotatedImage = new Mat(new List<int> { oldH, oldW }, image.Type()))
                    {
                        var borderValue = new Scalar(0);
                        // WarpAffine sizes its output from the dsize argument, so the saved image
                        // is newWidth by newHeight whatever size rotatedImage was created with.
                        Cv2.WarpAffine(image, rotatedImage, affineTransform, new Size(newWidth, newHeight), InterpolationFlags.Nearest, BorderTypes.Constant, borderValue);
                        Cv2.ImWrite(imageFile, rotatedImage);
                    }
                }
            }
        }

        public void MergeFocusStack(List<string> imageFiles, string outputPath)
        {
            // A new merger is made for each call because ImageStackMerger keeps the loaded images
            // in fields while it merges them.
            var merger = new ImageStackMerger();
            merger.MergeImageStack(imageFiles, outputPath);
        }

        /// <summary>
        /// Estimates the rotation and translation that map search-image points onto pattern points,
        /// then applies them to searchImage and returns both the offset and the moved image at the
        /// original size.
        /// </summary>
        private Tuple<ImageOffset, Mat> FindOffsetUsingRigidTransform_UpdateImage(List<Point2f> sourcePoints, List<Point2f> foundPoints, Mat searchImage)
        {
            if (sourcePoints.Count < 0)
            {
                return null;
            }

            // The two lists are paired by index, so lists of different lengths give null.
            if (sourcePoints.Count != foundPoints.Count)
            {
                return null;
            }

            // Each point becomes one row of an N by 2 float matrix, the layout
            // EstimateAffinePartial2D accepts.
            Mat sourcePointsMat = new Mat(new List<int> { foundPoints.Count, 2 }, MatType.CV_32F);
            Mat foundPointsMat = new Mat(new List<int> { foundPoints.Count, 2 }, MatType.CV_32F);

            //  Assign arrays of points to Mat objects
            for (int i = 0; i < foundPoints.Count; i++)
            {
                sourcePointsMat.Set(i, 0, sourcePoints[i].X);
                sourcePointsMat.Set(i, 1, sourcePoints[i].Y);

                foundPointsMat.Set(i, 0, foundPoints[i].X);
                foundPointsMat.Set(i, 1, foundPoints[i].Y);
            }

            //  Reshape to have 1 channel, with two point Mats
            sourcePointsMat = sourcePointsMat.Reshape(1, new[] { foundPoints.Count, 2 });
            foundPointsMat = foundPointsMat.Reshape(1, new[] { foundPoints.Count, 2 });

            //  compute the offset using rigid tra
            Mat affine2DTransform = Cv2.EstimateAffinePartial2D(foundPointsMat, sourcePointsMat, null, RobustEstimationAlgorithms.RANSAC);
            // EstimateAffinePartial2D returns an empty result when RANSAC cannot fit a transform,
            // which is turned into an exception here.
            if (affine2DTransform == null || affine2DTransform.Width == 0 || affine2DTransform.Height == 0)
            {
                throw new Exception("Failed to find a match transform from rigid match.");
            }

            // The third column is the translation that comes after the rotation about the origin.
            double centerXOffset = (float)affine2DTransform.At<double>(0, 2);
            double centerYOffset = (float)affine2DTransform.At<double>(1, 2);

            // A partial affine matrix has the form [[s cos, -s sin, tx], [s sin, s cos, ty]], so a
            // is s cos and b is s sin.
            double a = (float)affine2DTransform.At<double>(0, 0);
            double b = (float)affine2DTransform.At<double>(1, 0);
            // The sign comes from element (0,1), which is -s sin. This makes offsetAngleComputed
            // the angle GetRotationMatrix2D would use to rebuild the same rotation, because that
            // function puts +sin at (0,1). A value of 0 counts as positive.
            double det = (float)affine2DTransform.At<double>(0, 1) >= 0 ? 1 : -1;

            var aa = a * a;
            var bb = b * b;
            // Dividing by the scale leaves the plain cosine. Example: a = 1.732 and b = 1 give
            // scale 2 and cos 0.866, so Acos gives 30 degrees, and (0,1) = -1 makes the angle -30.
            var scale = Math.Sqrt(aa + bb);
            var offsetAngleD = Math.Acos(a / scale);
            double offsetAngleComputed = (180 * offsetAngleD / Math.PI) * det;



            //  Create an image large enough to hold the rotated image
            var borderValue = Cv2.Mean(searchImage);
            // The canvas is three times the longer side and filled with the image mean. The
            // image's top-left corner is placed at the canvas centre, so rotating about that
            // centre below rotates about the image origin, as the estimated matrix does. Example:
            // 400 by 300 gives max 1200 and a region from (600,600) to (1000,900).
            var max = Math.Max(searchImage.Width, searchImage.Height) * 3;
            Mat newImage = new Mat(new List<int> { max, max }, searchImage.Type(), borderValue);
            var roi = new Rect(max / 2, max / 2, searchImage.Width, searchImage.Height);
            var newImageRoi = newImage[roi];
            searchImage.CopyTo(newImageRoi);

            //  Rotate the image
            var centerPoint = new Point2f(max / 2, max / 2);
            Mat rotationMatrix = Cv2.GetRotationMatrix2D(centerPoint, offsetAngleComputed, 1);
            Cv2.WarpAffine(newImage, newImage, rotationMatrix, new OpenCvSharp.Size(max, max), InterpolationFlags.Cubic, BorderTypes.Constant, borderValue);

            //  Move image to the offset is allinged back the original pic
            Mat translationMatrix = new Mat(new List<int> { 2, 3 }, rotationMatrix.Type(), new Scalar(0));
            translationMatrix.Set(0, 0, 1d);
            translationMatrix.Set(1, 1, 1d);
            translationMatrix.Set(0, 2, centerXOffset);
            translationMatrix.Set(1, 2, centerYOffset);
            Cv2.WarpAffine(newImage, newImage, translationMatrix, new OpenCvSharp.Size(max, max), InterpolationFlags.Cubic, BorderTypes.Constant, borderValue);

            //  crope the image to the original size
            var result = newImage[roi];

            // ROffset holds the negated rotation angle in degrees, and XOffset and YOffset hold
            // the translation in pixels.
            return new Tuple<ImageOffset, Mat>(new ImageOffset(centerXOffset, centerYOffset, -offsetAngleComputed), result);
        }

        private List<DMatch> FindGoodMatches(OutputArray computedSearchImage, Mat patternDes)
        {
            //  Compute Close Matches 
            DMatch[][] matches;
            using (var des_2 = computedSearchImage.GetMat())
            using (var bfMatcher = new BFMatcher(NormTypes.Hamming))
            {
                // Hamming distance suits ORB's binary descriptors, and asking for the two nearest
                // neighbours lets the ratio test compare them.
                matches = bfMatcher.KnnMatch(patternDes, des_2, 2);
            }

            //  Apply Lowes Ratio Test - filter out bad matches
            List<DMatch> good = new List<DMatch>();
            foreach (var match in matches)
            {
                if (match.Length > 1)
                {
                    // Lowe's ratio test: distances 20 and 40 pass because 20 < 28, but 30 and 40
                    // fail. Queries with fewer than two neighbours are skipped.
                    if (match[0].Distance < match[1].Distance * 0.7)
                    {
                        good.Add(match[0]);
                    }
                }
            }
            return good;
        }

        public Size GetImageSize(string imageFile)
        {
            // The image is read in colour only to get its width and height.
            var img = Cv2.ImRead(imageFile, ImreadModes.Color);
            return img.Size();
        }

        public void BloatImage(string imageFile, Size targetSize)
        {
            Mat src = Cv2.ImRead(imageFile, ImreadModes.Color);
            var srcSize = src.Size();
            // Half the difference is padded on the top and left; the bottom and right take the rest.
            var xOffset = (targetSize.Width - srcSize.Width) / 2;
            var yOffset = (targetSize.Height - srcSize.Height) / 2;

            Mat dst = new Mat(targetSize, src.Type());
            Cv2.CopyMakeBorder(src, dst, yOffset, targetSize.Height - srcSize.Height - yOffset, xOffset, targetSize.Width - srcSize.Width - xOffset, BorderTypes.Constant, Scalar.Black);

            // The result is saved over the source file and is three-channel, because the source
            // was read in colour.
            dst.SaveImage(imageFile);
        }

        public void ResizeImage(string imageFile, System.Drawing.Size targetSize)
        {
            var img = Cv2.ImRead(imageFile, ImreadModes.Unchanged);
            var cvTargetSize = new Size(targetSize.Width, targetSize.Height);
            Mat target = new Mat(cvTargetSize, img.Type());
            // Nearest-neighbour resizing keeps the original pixel values and channel layout, and
            // the resized image replaces the file.
            Cv2.Resize(img, target, cvTargetSize, 0, 0, InterpolationFlags.Nearest);
            Cv2.ImWrite(imageFile, target);
        }

        public void ConvertFloatImageTo8Bit(string targetFilePath, IntPtr ptr, int imageWidth, int imageHeight)
        {
            CreateAndSaveImageFromFloatArray(targetFilePath, ptr, imageWidth, imageHeight, false);
        }

        public void ConvertFloatImageTo16Bit(string targetFilePath, IntPtr ptr, int imageWidth, int imageHeight)
        {
            CreateAndSaveImageFromFloatArray(targetFilePath, ptr, imageWidth, imageHeight, true);
        }

        public void ConvertBgrImageToGrayscaleAndResize(string targetImagFilePath, byte[] byteValues, int imageWidth, int imageHeight, int targetImageWidth, int targetImageHeight, bool targetIs16Bit)
        {
            using (Mat image = new Mat(new Size(imageWidth, imageHeight), MatType.CV_8UC3))
            {
                // byteValues must hold imageWidth * imageHeight * 3 packed BGR bytes; the whole
                // array is copied straight into the Mat's buffer.
                Marshal.Copy(byteValues, 0, image.Data, byteValues.Length);

                using (Mat grayMat = new Mat())
                using (Mat grayResizedMat = new Mat())
                {
                    Cv2.CvtColor(image, grayMat, ColorConversionCodes.BGR2GRAY);

                    if (targetIs16Bit)
                    {
                        // Scaling by 256 widens 8-bit gray into the 16-bit range, so 255 becomes
                        // 65280 and 0 stays 0.
                        grayMat.ConvertTo(grayMat, MatType.CV_16UC1, 256);
                    }

                    Cv2.Resize(grayMat, grayResizedMat, new Size(targetImageWidth, targetImageHeight), 0, 0, InterpolationFlags.Nearest);
                    Cv2.ImWrite(targetImagFilePath, grayResizedMat);
                }
            }
        }

        public byte[] LoadGrayscaleImageAndResize(string imageFilePath, int targetImageWidth, int targetImageHeight)
        {
            using (Mat image = Cv2.ImRead(imageFilePath, ImreadModes.Grayscale))
            using (Mat grayResizedMat = new Mat())
            {
                Cv2.Resize(image, grayResizedMat, new Size(targetImageWidth, targetImageHeight), 0, 0, InterpolationFlags.Nearest);
                // The image was read as single-channel 8-bit, so ElemSize is 1 and len equals the
                // pixel count. The resized Mat is continuous, so one copy takes every row.
                int len = targetImageWidth * targetImageHeight * grayResizedMat.ElemSize();

                byte[] result = new byte[len];
                Marshal.Copy(grayResizedMat.Data, result, 0, len);
                return result;
            }
        }

        public void AdjustBrightnessAndContrast(string targetImagFilePath, double alpha, double beta)
        {
            using (var src = Cv2.ImRead(targetImagFilePath, ImreadModes.Unchanged))
            {
                // Depth -1 keeps the image type; each value becomes value * alpha + beta, clamped
                // to the type's range. For example, an 8-bit 200 with alpha 1.5 and beta 10 gives
                // 310, which is stored as 255.
                src.ConvertTo(src, -1, alpha, beta);
                Cv2.ImWrite(targetImagFilePath, src);
            }
        }

        /// <summary>
        /// Reads imageWidth * imageHeight row-major floats from ptr, expected to lie in 0 to 1, and
        /// scales them to 0-255 or 0-65535 before saving a single-channel image.
        /// </summary>
        private void CreateAndSaveImageFromFloatArray(string targetFilePath, IntPtr ptr, int imageWidth, int imageHeight, bool is16Bit)
        {
            int len = imageWidth * imageHeight;
            var byteValuesSource = new float[len];
            Marshal.Copy(ptr, byteValuesSource, 0, len);

            // Allocate byte memory.
            MatType source = is16Bit ? MatType.CV_16UC1 : MatType.CV_8UC1;
            using (Mat image = new Mat(new Size(imageWidth, imageHeight), source))
            {
                for (int x = 0; x < imageWidth; x++)
                {
                    for (int y = 0; y < imageHeight; y++)
                    {
                        // The cast truncates, so 0.5 becomes 127 in 8-bit and 32767 in 16-bit.
                        float val = byteValuesSource[(y * imageWidth) + x];
                        if (is16Bit)
                        {
                            image.Set(y, x, (ushort)((ushort.MaxValue * val)));
                        }
                        else
                        {
                            image.Set(y, x, (byte)((byte.MaxValue * val)));
                        }
                    }
                }

                Cv2.ImWrite(targetFilePath, image);
            }
        }

        public string OpenImageFromStream(Stream memorySteam)
        {
            // GetTempFileName also creates an empty file at the name without the extension; the
            // image is written to the .tif path returned here.
            string tempFilePath = Path.GetTempFileName() + @".tif";
            using (Mat img = Mat.FromStream(memorySteam, ImreadModes.Unchanged))
            {
                Cv2.ImWrite(tempFilePath, img);
            }

            return tempFilePath;
        }

        /// <summary>
        /// Applies adjustPixelFunc to every pixel and writes the result to targetImagePath, or over
        /// the source when no target is given. A missing source file makes this return without
        /// doing anything.
        /// </summary>
        public void Adjust16bitImage(string sourceImagePath, Func<ushort, ushort> adjustPixelFunc, string targetImagePath = null)
        {
            if (!File.Exists(sourceImagePath))
            {
                return;
            }

            if (string.IsNullOrEmpty(targetImagePath))
            {
                targetImagePath = sourceImagePath;
            }

            using (Mat sourceMat = new Mat(sourceImagePath, ImreadModes.Unchanged))
            using (Mat targetMat = new Mat(new Size(sourceMat.Width, sourceMat.Height), sourceMat.Type()))
            {
                for (int x = 0; x < sourceMat.Cols; x++)
                {
                    for (int y = 0; y < sourceMat.Rows; y++)
                    {
                        // Each pixel is read as one ushort, so this suits single-channel 16-bit
                        // images; pixels are visited column by column.
                        targetMat.Set(y, x, adjustPixelFunc.Invoke(sourceMat.At<ushort>(y, x)));
                    }
                }

                targetMat.SaveImage(targetImagePath);
            }
        }
    }
}
