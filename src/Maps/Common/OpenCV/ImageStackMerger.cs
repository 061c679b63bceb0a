/*
 * Merges a focus stack into one grayscale image by taking each output pixel from whichever input
 * is sharpest at that spot. MergeImageStack loads every file in grayscale and builds a blurred
 * Laplacian sharpness map per image on worker tasks. It then walks every pixel and calls
 * MergeOperation, which reads the images and edgeImages fields, so those must be filled first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OpenCvSharp;

namespace Maps.Common.OpenCV
{
    public class ImageStackMerger
    {
        private List<Mat> images;
        private List<Mat> edgeImages;

        public unsafe void MergeImageStack(List<string> imageFiles, string outputPath)
        {
            var tasks = new List<Task<Mat>>();
            images = new List<Mat>();

            foreach (var file in imageFiles)
            {
                Mat image = Cv2.ImRead(file, ImreadModes.Grayscale);
                images.Add(image);


                // Each task only reads the Mat loaded just above it, so the maps can be built in
                // parallel while files keep loading.
                tasks.Add(Task.Run(() =>
                {
                    Mat gray = new Mat(image.Rows, image.Cols, MatType.CV_8UC1);
                    Cv2.Laplacian(image, gray, MatType.CV_8UC1, 1);
                    Cv2.GaussianBlur(gray, gray, new Size(5, 5), 0, 0);

                    return gray;
                }));
            }

            Task[] taskArray = tasks.ToArray();
            Task.WaitAll(taskArray);

            // The tasks are kept in file order, so edgeImages[i] is the sharpness map of
            // images[i], which MergeOperation relies on when it turns a winning index into a pixel
            // value.
            edgeImages = tasks.Select(i => i.Result).ToList();

            // The output size comes from the first file only; the per-pixel loop indexes every
            // image and map with these coordinates.
            var color = Cv2.ImRead(imageFiles[0], ImreadModes.Color);
            var finalImage = new Mat(color.Height, color.Width, MatType.CV_8UC1);
            int* position = stackalloc int[2];
            for (position[0] = 0; position[0] < color.Height; position[0]++)
            {
                for (position[1] = 0; position[1] < color.Width; position[1]++)
                {
                    MergeOperation((byte*)finalImage.Ptr(position[0], position[1]), position);
                }
            }
            Cv2.ImWrite(outputPath, finalImage);

            finalImage.Dispose();
            color.Dispose();
            foreach (var image in images)
            {
                image.Dispose();
            }

            foreach (var edgeImage in edgeImages)
            {
                edgeImage.Dispose();
            }
        }

        unsafe void MergeOperation(byte* pixel, int* position)
        {
            int i = 0;
            int bestIndex = 0;
            byte maxValue = 0;
            foreach (var edgeImage in edgeImages)
            {
                byte value = edgeImage.At<byte>(*position, position[1]);
                // Strict comparison keeps the earliest image on ties, and when every map is 0 at
                // this pixel the value from image 0 is used.
                if (maxValue < value)
                {
                    maxValue = value;
                    bestIndex = i;
                }

                i++;
            }

            *pixel = images[bestIndex].At<byte>(*position, position[1]);
        }
    }
}
