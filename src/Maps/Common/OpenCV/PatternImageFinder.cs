/*
 * Finds every place a grayscale pattern appears in a larger image, including rotated copies, and
 * returns the centre and angle of each hit. Run reads both images and picks a pyramid depth by
 * testing how far a padded copy of the pattern can be halved and still match itself clearly. It
 * then builds both pyramids and hands them to loop_pyramid, which searches every angle at the
 * coarsest level and then refines each candidate level by level. Every angle search goes through
 * FindPatternRotation. Run stores the cancellation token in a field that each stage polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Maps.Common.Properties;
using OpenCvSharp;
using OpenCvSharp.Aruco;

namespace Maps.Common.OpenCV
{
  public class PatternImageFinder
  {
    #region Types

    /// <summary>
    /// Candidate list passed between pyramid levels; loop_pyramid replaces its Data wholesale at
    /// each level.
    /// </summary>
    private class ATScriptData
    {
      public List<FrameData> Data { get; set; }
      public ATScriptData()
      {
        Data = new List<FrameData>();
      }
    }
    /// <summary>
    /// One candidate: X is the column and Y the row of the pattern centre in the current level's
    /// image, and R is the angle in degrees read from the rotation map.
    /// </summary>
    private class FrameData
    {

      public double X { get; }
      public double Y { get; }
      public double R { get; }

      public FrameData(double x, double y, double r)
      {
        X = x;
        Y = y;
        R = r;
      }
    }

    #endregion

    #region Public Properties

    private double percentageComplete;
    /// <summary>
    /// Set by each Run call and read by ShouldCancelRun, so every stage of the current run checks
    /// the same token.
    /// </summary>
    private CancellationToken cancellationToken;

    public double PercentageComplete
    {
      get
      {
        return percentageComplete;
      }
      // Each assignment raises ProgressPercentChanged, including the per-level += in loop_pyramid,
      // so listeners see every intermediate value.
      set
      {
        percentageComplete = value;
        ProgressPercentChanged?.Invoke(this, percentageComplete);
      }
    }

    public EventHandler<double> ProgressPercentChanged { get; set; }

    #endregion

    #region Benchmark Code

    /// <summary>
    /// Summed by Cv22MatchTemplate across calls and never cleared by Run, so it keeps growing over
    /// several runs until ResetTotalMatchTemplateTime is called.
    /// </summary>
    public double TotalMatchTemplateTime { get; private set; }
    public void ResetTotalMatchTemplateTime() => TotalMatchTemplateTime = 0;

    #endregion

    #region Public

    /// <summary>
    /// Returns an empty list if either file is missing or the run is cancelled before the search
    /// starts. A cancellation during loop_pyramid still returns whatever candidates that level had
    /// reached. Every result carries the full-resolution pattern size, whatever level produced its
    /// position.
    /// </summary>
    public List<FoundSectionData> Run(string searchImageFile, string patternImageFile, PatternImageFinderParameters runParams, CancellationToken cancellationToken)
    {

      Log.Info("Starting Pattern image finder");
      List<FoundSectionData> results = new List<FoundSectionData>();
      if (!System.IO.File.Exists(searchImageFile) || !System.IO.File.Exists(patternImageFile))
      {
        Console.WriteLine("could not find image file for script");
        return results;
      }

      this.cancellationToken = cancellationToken;

      DateTime startTime = DateTime.Now;
      double peak_thresh_rel = runParams.RelativeStartThreshold;
      double peak_nb = runParams.MaxLocations;
      double peak_dist_min_coef_height = runParams.RelativeDistance;
      double rotStep = runParams.StartRotationStep;
      double rotStart = runParams.RotationStart;
      double rotStop = runParams.RotationStop;

      // The pattern file is read into searchImage and the image being searched into locationImage.
      // Both are grayscale, and the reported width and height are the pattern's.
      Mat searchImage = Cv22ImageRead(patternImageFile);
      Mat locationImage = Cv22ImageRead(searchImageFile);
      int patternImageWidth = searchImage.Width;
      int patternImageHeight = searchImage.Height;
      Log.Info($"Pattern WxH = ({patternImageWidth}, {patternImageHeight})");


      if (ShouldCancelRun())
        return results;

      
      PercentageComplete = 10;

      // Depth counts levels, with level 0 at full resolution. Each further level is a Cv2.PyrDown
      // of the one before, so level i is about 1/2^i of the original size.
      int depth = EstimateMatchingPyramidDepth(searchImage, TemplateMatchModes.CCoeffNormed);
      Log.Info($"Pyramid depth calculated: {depth}");
      Mat[] pyrLocationImages = new Mat[depth];
      Mat[] pyrSearchImages = new Mat[depth];
      pyrLocationImages[0] = locationImage;
      pyrSearchImages[0] = searchImage;

      for (int i = 1; i < depth; i++)
      {
        Log.Info($"Creating pyramid images for depth {i}");
        Mat image = new Mat();

        Cv2.PyrDown(pyrLocationImages[i - 1], image);

        pyrLocationImages[i] = image;

        Mat newImage = new Mat();

        Cv2.PyrDown(pyrSearchImages[i - 1], newImage);

        pyrSearchImages[i] = newImage;
      }

      Log.Info("Successfully created all pyramid images...");

      if (ShouldCancelRun())
        return results;

      // loop_pyramid takes the location pyramid as pyr_search and the pattern pyramid as
      // pyr_pattern.
      ATScriptData foundFrames = loop_pyramid(pyrLocationImages, pyrSearchImages, depth, rotStart, rotStop, rotStep,
        peak_thresh_rel, peak_dist_min_coef_height, peak_nb);

      DateTime endTime = DateTime.Now;
      Log.Info($@"PatternImageFinder ran and took {(endTime - startTime).TotalSeconds} seconds");
      PercentageComplete = 100;

      foreach (FrameData frame in foundFrames.Data)
        results.Add(new FoundSectionData(frame.X, frame.Y, patternImageWidth, patternImageHeight, frame.R));
      Log.Info($"PatternImageFinder found {results.Count()} sections");
      return results;
    }



    #endregion

    #region Private

    /// <summary>
    /// Returns mid-grey for the 8-bit (128) and 16-bit (32767.5) single-channel types and 0 for
    /// every other type. It is used as the fill for the padded self-match canvas.
    /// </summary>
    private double GetMean(Mat image)
    {
      double mean = 0;
      if (NumPyGetImageType(image) == MatType.CV_8UC1)
        mean = 128;
      else if (NumPyGetImageType(image) == MatType.CV_16UC1)
        mean = 32767.5;
      return mean;
    }

    /// <summary>
    /// Places the pattern in the centre of a mid-grey canvas twice its size. Both are halved
    /// repeatedly, and at each step the pattern is matched against the canvas. The last depth whose
    /// strongest local-maximum contrast stays at least 0.7, with a match map at least 50 wide, is
    /// returned. The result is 1 when even the first halving fails.
    /// </summary>
    private int EstimateMatchingPyramidDepth(Mat image, TemplateMatchModes templateMethod)
    {
      Log.Info("Estimating matching pyramid depth...");

      int imageWidth = image.Width;
      int imageHeight = image.Height;
      Mat localSearchImage = GenerateSearchImage(image, imageWidth, imageHeight);

      // Example: a 200x100 pattern gives pyrLevel (int)log2(100) = 6. The canvas is 400x200, and
      // the match widths are 101 at i=2, 51 at i=3 and 26 at i=4. If contrast holds, the loop
      // breaks at i=4 on the width test and the depth is 3.
      int pyrLevel = (int)Math.Log(Math.Min(imageWidth, imageHeight), 2);
      int pyrDepth = 1;

      Mat pyrPattern = image;
      Mat pyrSearch = localSearchImage;
      int pyrSearchWidth = pyrSearch.Width;
      int ptrSearchHeight = pyrSearch.Height;
      for (int i = 2; i < pyrLevel + 1; ++i)
      {
        pyrPattern = Cv22PyrDown(pyrPattern, imageWidth, imageHeight);
        pyrSearch = Cv22PyrDown(pyrSearch, pyrSearchWidth, ptrSearchHeight);
        Mat match = Cv22MatchTemplate(pyrSearch, pyrPattern, templateMethod, pyrSearchWidth, ptrSearchHeight);
        int matchWidth = match.Width;
        int matchHeight = match.Height;
        double size = Math.Min(matchWidth, matchHeight) / 3.0;
        Mat matchMax = MaximaContrast(match, matchWidth, matchHeight, size);

        // This Max value is allowed to be hard coded, as it's part of the smart depth estimation which 
        // doesn't depend on inputs generally, it's inherent to what is actually being tested
        if (GetMaxValueFromMat(matchMax) < 0.7 || matchWidth < 50)
          break;
        pyrDepth = i;
      }
      return pyrDepth;
    }

    /// <summary>
    /// Only the maximum is used; the minimum output is discarded.
    /// </summary>
    private double GetMaxValueFromMat(Mat mat)
    {
      double dummy;
      double max;
      mat.MinMaxLoc(out dummy, out max);
      return max;
    }

    /// <summary>
    /// The canvas is twice the image in each dimension and filled with GetMean. The image is copied
    /// into its middle by Filters.SetImageDataInCenterOfOtherImage.
    /// </summary>
    private Mat GenerateSearchImage(Mat image, int imageWidth, int imageHeight)
    {
      double mean = GetMean(image);
      int searchWidth = imageWidth * 2;
      int searchHeight = imageHeight * 2;
      Mat searchImage = new Mat(new List<int> { searchHeight, searchWidth}, image.Type());
      searchImage.SetTo(new Scalar(mean, mean, mean));
      Filters.SetImageDataInCenterOfOtherImage(image, imageWidth, imageHeight, searchImage, searchWidth, searchHeight);

      return searchImage;
    }
    /// <summary>
    /// Computes localMax - localMin over a size-wide neighbourhood. Pixels that are not a local
    /// maximum (their value differs from the neighbourhood maximum beyond FloatEqualsWithDelta) are
    /// set to 0. The result is contrast at peaks only, so a clear isolated peak gives a large
    /// value.
    /// </summary>
    private unsafe Mat MaximaContrast(Mat image, int imageWidth, int imageHeight, double size)
    {
      Mat localMax = Filters.Maximum_Filter(image, (int)size);
      Mat localMaxBinary = (Mat)Mat.Zeros(imageHeight, imageWidth, MatType.CV_8UC1);
      byte* imagePtr = image.DataPointer;
      int imageType = image.Type().Value;
      byte* localMaxPtr = localMax.DataPointer;
      int localMaxType = localMax.Type().Value;
      byte* localMaxBinaryPtr = localMaxBinary.DataPointer;
      int localMaxBinaryType = localMaxBinary.Type().Value;
      float imageValue;
      int count = 0;
      for (int z = 0; z < imageHeight; ++z)
      {
        for (int x = 0; x < imageWidth; ++x)
        {
          float value1 = DirectMemoryHandler.GetFloat(imagePtr, imageType, imageWidth, z, x, image);

          imageValue = DirectMemoryHandler.GetFloat(localMaxPtr, localMaxType, imageWidth, z, x, localMax);
          if (Maps.Common.Types.Decimal.FloatEqualsWithDelta(value1, imageValue))
          {
            DirectMemoryHandler.SetInt(localMaxBinaryPtr, localMaxBinaryType, imageWidth, z, x, 1, localMaxBinary);
            // Each flag is written twice: once through the raw pointer and once through Set<byte>.
            localMaxBinary.Set<byte>(z, x, 1);
            count++;
          }
          else
          {
            DirectMemoryHandler.SetInt(localMaxBinaryPtr, localMaxBinaryType, imageWidth, z, x, 0, localMaxBinary);
            localMaxBinary.Set<byte>(z, x, 0);
          }
        }
      }
      Mat localMin = Filters.Minimum_Filter(image, (int)size);
      Mat contrast = (Mat)(localMax - localMin);
      byte* contrastPtr = contrast.DataPointer;
      int contrastType = contrast.Type().Value;

      for (int z2 = 0; z2 < imageHeight; ++z2)
      {
        for (int x2 = 0; x2 < imageWidth; ++x2)
        {
          int maxValue = DirectMemoryHandler.GetInt(localMaxBinaryPtr, localMaxBinaryType, imageWidth, z2, x2, localMaxBinary);
          // Flags are 0 or 1, so only flagged local maxima keep their contrast. Any other flag
          // value also clears the pixel.
          if (maxValue == 0 || maxValue < 0 || maxValue > Byte.MaxValue)
          {
            DirectMemoryHandler.SetFloat(contrastPtr, contrastType, imageWidth, z2, x2, 0f, contrast);
          }
        }
      }

      return contrast;
    }

    /// <summary>
    /// Walks levels from coarsest (depth) to full resolution (1). The first iteration builds the
    /// candidate list. Each later one doubles the candidate coordinates onto the finer image and
    /// keeps only the candidates that still yield a peak there.
    /// </summary>
    private ATScriptData loop_pyramid(Mat[] pyr_search, Mat[] pyr_pattern, int depth, double rotStart, double rotStop, double rotStep, double peak_thresh_rel, double peak_dist_min_coef_height, double peak_nb)
    {
      Log.Info($"loop_pyramid called with depth:{depth} rotationStart:{rotStart} rotationStop:{rotStop} rotStep:{rotStep} peakThresholdRel:{peak_thresh_rel} peakDistance:{peak_dist_min_coef_height} maxPeaks:{peak_nb}");

      ATScriptData results = new ATScriptData();

      // The progress left after Run's 10 is split evenly over the levels. For example, with depth
      // 3 each level adds 30, so progress reaches 100 after the last level.
      double totalPerImageStageContribution = (100.0 - PercentageComplete) / depth;


      for (int i = depth; i > 0; --i)
      {
        Log.Info($"Loop search start for depth level {i}");
        Log.Info($"Matching locations so far: {results.Data.Count}");

        if (ShouldCancelRun())
          return results;

        Mat searchImage = pyr_search[i - 1];
        Mat patternImage = pyr_pattern[i - 1];

        int searchImageHeight = searchImage.Height;
        int searchImageWidth = searchImage.Width;
        int patternImageHeight = patternImage.Height;
        int patternImageWidth = patternImage.Width;
        double rot_step = rotStep; // saving initial rotation step
        // Sets the angle step used at finer levels to half the starting step, truncated, and never
        // below 1. With the default step of 3 it is 1, so a candidate at 10 degrees is re-searched
        // at 7, 8, … 13.
        double rot_prc = Math.Max((int)(rotStep / 2), 1);

        if (i == depth)
        {
          Log.Info("-- initial search level");
          // Sets the minimum peak spacing at the coarsest level. Example: a 50x25 pattern level
          // with the default 0.7 gives 17.5, which FindPatternRotation truncates to 17.
          double lengthOfEllipse = Math.Min(patternImageWidth, patternImageHeight) * peak_dist_min_coef_height;
          results = FindPatternRotation(searchImage, searchImageWidth, searchImageHeight, patternImage, patternImageWidth, patternImageHeight, TemplateMatchModes.CCoeffNormed, rotStart, rotStop, rotStep, 0, peak_thresh_rel, lengthOfEllipse, peak_nb, 3);
        }
        else
        {
          List<double> pos_x = new List<double>();
          List<double> pos_y = new List<double>();
          foreach (var result in results.Data)
          {
            // Each level is half the size of the next finer one, so coarse coordinates double.
            pos_x.Add(result.X * 2);
            pos_y.Add(result.Y * 2);
          }

          var pos_and_rotation = new ATScriptData();
          var new_pos_and_rotation = new ATScriptData();

          for (int j = 0; j < pos_x.Count; j++)
            new_pos_and_rotation.Data.Add(new FrameData(pos_x[j], pos_y[j], results.Data[j].R));

          // The refinement loop visits candidates in reversed order, and the surviving candidates
          // are added in that reversed order.
          new_pos_and_rotation.Data.Reverse();
          foreach (FrameData data in new_pos_and_rotation.Data)
          {
            double rot = data.R;
            double pos_x_ = data.X;
            double pos_y_ = data.Y;

            // The window is the rotated pattern's bounding box centred on the candidate and
            // clipped to the image. OpenCvSharp Range ends are exclusive, so the last row and
            // column of the clipped bound are left out.
            Size imageSize = GetRotatedImageSize(patternImageWidth, patternImageHeight, rot);
            int rot_p_h = imageSize.Height;
            int rot_p_w = imageSize.Width;
            int rot_p_w_2 = rot_p_w / 2;
            int rot_p_h_2 = rot_p_h / 2;
            int left_up_row = (int)Math.Max(0, pos_y_ - rot_p_h_2);
            int right_down_row = (int)Math.Min(pos_y_ + rot_p_h_2, searchImageHeight - 1);
            int left_up_col = (int)Math.Max(0, pos_x_ - rot_p_w_2);
            int right_down_col = (int)Math.Min(pos_x_ + rot_p_w_2, searchImageWidth - 1);
            Mat sub = searchImage[new Range(left_up_row, right_down_row), new Range(left_up_col, right_down_col)];

            int imgSubWidth = right_down_col - left_up_col;
            int imgSubHeight = right_down_row - left_up_row;

            // Should put this properly inside the if statement, but the local pyr_search image
            // in a for loop changes every iteration, so it's required to right align all images
            if (i == 1)
            {
              // At full resolution both the window and the pattern are blurred. patternImage is
              // blurred from the unblurred level image, so every candidate sees the same pattern.
              sub = Cv22GaussianBlur(sub, imgSubWidth, imgSubHeight, new Size(3, 3), 1);
              // Sets the peak spacing for the refined search. Half the growth of the bounding box
              // over the pattern, on the smaller side, plus 5. Example: a 100x50 pattern at 90
              // degrees has a 50x100 box, giving min(25, 25) + 5 = 30.
              patternImage = Cv22GaussianBlur(pyr_pattern[i - 1], patternImageWidth, patternImageHeight, new Size(3, 3), 1);
            }

            int correction_factor = (int)Math.Min(Math.Abs(rot_p_h - patternImageHeight) / 2, Math.Abs(rot_p_w - patternImageWidth) / 2) + 5;

            Mat rot_image;
            int rot_boundW;
            int rot_boundH;
            rot_image = RotateImage(patternImage, rot, 0, out rot_boundW, out rot_boundH);

            // Uses the same empty-corner measure as BuildStackImage, with weight 1. It lowers the
            // absolute peak threshold 0.5 / rot_factor for angles whose rotated pattern leaves
            // more zero-filled area.
            int emptyPixelCount = (int)(rot_image.Total()) - rot_image.CountNonZero();
            int emptyPixelCountArea = rot_boundH * rot_boundW;
            double emptyRatio = (double)emptyPixelCount / emptyPixelCountArea;
            double rot_factor = Math.Sqrt(1 + emptyRatio);


            // Searches only rot ± rot_step, keeps at most one peak, and uses a relative threshold
            // of 0.5. The peak comes back in window coordinates and is shifted by the window's
            // top-left corner below.
            var atVal = FindPatternRotation(sub, imgSubWidth, imgSubHeight, patternImage, patternImageWidth, patternImageHeight, TemplateMatchModes.CCoeffNormed, rot - rot_step, rot + rot_step, rot_prc, 0.5 / rot_factor, 0.5, correction_factor, 1, 1);
            if (atVal.Data.Count > 0)
            {
              FrameData atVal_ = atVal.Data[0];
              FrameData pos_and_rotation_val = new FrameData(atVal_.X + left_up_col,
                atVal_.Y + left_up_row, atVal_.R);
              pos_and_rotation.Data.Add(pos_and_rotation_val);
            }
          }
          // Candidates with no peak in their window are dropped here, so the list can only shrink
          // from level to level.
          results.Data = pos_and_rotation.Data.ToList();
        }

        PercentageComplete += totalPerImageStageContribution;
      }
      return results;
    }

    /// <summary>
    /// Builds the best-score map and best-angle map for the angle range, then picks peaks with
    /// SciPyImpl.PeakLocalMax. The angle stored for each peak is the one that gave the highest
    /// score at that pixel.
    /// </summary>
    private ATScriptData FindPatternRotation(Mat image, int image_width, int image_height, Mat pattern, int pattern_width, int pattern_height, TemplateMatchModes method, double rotStart, double rotStop, double rotStep, double peakThreshold_abs, double peakThreshold_rel, double peakDistance, double peakNumber, int correction_factor)
    {
      ATScriptData results = new ATScriptData();
      Tuple<Mat, Mat> returnResult = matchTemplate_rotation(image, image_width, image_height, pattern, pattern_width,
        pattern_height, method, rotStart, rotStop, rotStep, correction_factor);

      // matchTemplate_rotation returns null when cancelled. This check must stay before
      // returnResult is used, or a cancelled run would dereference null.
      if (ShouldCancelRun())
        return results;

      Mat matches = returnResult.Item1;
      var positions = SciPyImpl.PeakLocalMax(matches, matches.Width, matches.Height, (int)peakDistance, (float)peakThreshold_abs, (float)peakThreshold_rel, (int)peakNumber);
      foreach (Point pos in positions)
      {

        var shiftX = returnResult.Item2.At<short>(pos.Y, pos.X);
        results.Data.Add(new FrameData(pos.X, pos.Y, shiftX));
      }

      return results;
    }

    /// <summary>
    /// Pads the image by grid_size with its own mean, so patterns near the edge can still be
    /// scored. One correlation map is built per angle, and every pixel keeps its best score and
    /// that score's angle. Both maps are then cropped back to the input image's size. Item1 holds
    /// scores (CV_32F) and Item2 angles (CV_16S).
    /// </summary>
    private Tuple<Mat, Mat> matchTemplate_rotation(
      Mat image,
      int image_width,
      int image_height,
      Mat pattern,
      int pattern_width,
      int pattern_height,
      TemplateMatchModes method,
      double rotStart,
      double rotStop,
      double rotStep,
      double correction_factor)
    {
      Log.Info("Starting match template with rotation");
      int image_h = image_height;
      int image_w = image_width;
      int pattern_h = pattern_height;
      int pattern_w = pattern_width;
      int grid_size = Math.Max(pattern_h, pattern_w);
      int b_w = image_w + grid_size;
      int b_h = image_h + grid_size;
      Mat border_image = new Mat(new List<int> { b_h, b_w }, image.Type());
      var mean = image.Mean();
      border_image.SetTo(mean);

      Filters.SetImageDataInCenterOfOtherImage(image, image_w, image_h, border_image, b_w, b_h);

      if (ShouldCancelRun())
        return null;

      List<Tuple<Mat, int>> image_stack = new List<Tuple<Mat, int>>();
      List<int> rot_LUT = new List<int>();
      BuildStackImage(rot_LUT, image_stack, (int)rotStart, (int)rotStop, (int)rotStep, pattern, correction_factor, b_w, b_h, border_image, method);

      if (ShouldCancelRun())
        return null;

      Mat correlation_image = new Mat(new List<int> { b_h, b_w }, MatType.CV_32FC1, new Scalar(0));
      // Pixels where the first angle's score is never beaten keep rot_LUT[0]. This requires that
      // BuildStackImage produced at least one angle.
      Mat rotation_image = new Mat(b_h, b_w, MatType.CV_16SC1, new Scalar(rot_LUT[0]));

      BuildIntensityMapping(rot_LUT, image_stack, ref correlation_image, b_w, b_h, ref rotation_image);

      int outputWidth = grid_size / 2;
      int start_col = outputWidth + image_width;
      int start_row = outputWidth;
      int end_row = outputWidth + image_height;

      // Starts the crop at grid_size/2 in each direction and keeps image_height rows and
      // image_width columns, so peak coordinates index the unpadded input.
      Mat final_imageRot = correlation_image[start_row, end_row, outputWidth, start_col];
      Mat final_imageCorr = rotation_image[start_row, end_row, outputWidth, start_col];

      return new Tuple<Mat, Mat>(final_imageRot, final_imageCorr);
    }

    /// <summary>
    /// Per-pixel running argmax over raw buffers. This requires imgMax (CV_32F), imgCandidate
    /// (CV_32F) and imgIndex (CV_16S) to be contiguous and all of size imgMaxWidth x imgMaxHeight.
    /// The strict &lt; keeps the earlier angle on ties.
    /// </summary>
    private unsafe void AArgMax(int imgMaxWidth, int imgMaxHeight, ref Mat imgMax, ref Mat imgIndex, List<int> rot_LUT, Mat imgCandidate, int k2)
    {
      float* ptrMax = (float*)(void*)imgMax.Data;
      float* ptrCandidate = (float*)(void*)imgCandidate.Data;
      short* ptrIndex = (short*)(void*)imgIndex.Data;
      int size = imgMaxWidth * imgMaxHeight;
      for (int i = 0; i < size; ++i)
      {
        if (ptrMax[i] < ptrCandidate[i])
        {
          ptrMax[i] = ptrCandidate[i];
          ptrIndex[i] = (short)(rot_LUT[k2]);
        }
      }
    }

    /// <summary>
    /// Builds one padded, scaled correlation map per angle, paired with that angle. The loop runs
    /// while k &lt; rotStop + rotStep, so the last angle can pass rotStop. Example: with the
    /// defaults it visits -179, -176, … 181, 121 angles in all.
    /// </summary>
    private void BuildStackImage(List<int> rot_LUT, List<Tuple<Mat, int>> image_stack, int rotStart, int rotStop, int rotStep, Mat pattern, double correction_factor, int b_width, int b_height, Mat border_image, TemplateMatchModes method)
    {
      Log.Info($"Start building of stack correlation image. Rotation Start:{rotStart} Stop:{rotStop} Step:{rotStep}");
      int image_width = border_image.Width;
      int image_height = border_image.Height;

      for (int k = rotStart; k < rotStop + rotStep; k += rotStep)
      {
        if (ShouldCancelRun())
          return;

        rot_LUT.Add(k);

        Log.Info("Generating rotated image...");
        Mat rot_image;
        int rot_boundW;
        int rot_boundH;

        // The rotated copy used for matching fills its corners with the pattern mean. A second
        // copy filled with 0 only measures how much of the bounding box is empty.
        rot_image = RotateImage(pattern, k, Cv2.Mean(pattern).Val0, out rot_boundW, out rot_boundH);
        int rotImageHeight = rot_boundH;
        int rot_w = rot_boundW;

        Log.Info("Generating rotated zero image...");
        Mat rot_image_zero = RotateImage(pattern, k, 0, out rot_boundW, out rot_boundH);
        int bound_area = rot_w * rotImageHeight;
        float emptyRatio = (float)((int)rot_image_zero.Total() - rot_image_zero.CountNonZero()) / (float)bound_area;
        // Boosts scores of angles whose rotated pattern leaves more empty area. Pattern pixels
        // that are already 0 also count as empty. Example: a square at 45 degrees is about half
        // empty, so with factor 3 the scale is sqrt(2.5) ≈ 1.58.
        double rot_factor = Math.Sqrt(1.0 + (correction_factor * emptyRatio));

        // These are the dimensions of the MatchTemplate output: canvas size minus rotated pattern
        // size plus 1.
        int HDwidth = b_width - rot_w + 1;
        int HDheight = b_height - rotImageHeight + 1;

        Log.Info($"    Performing match template on rotation {k}");
        Mat match_image = Cv22MatchTemplate(border_image, rot_image, method, image_width, image_height);

        Log.Info("     -> Successful match");
        Mat modified_match_image = (Mat)(match_image * rot_factor);
        Log.Info($"     factor of {rot_factor} applied");
        Mat full_image = (Mat)Mat.Zeros(b_height, b_width, MatType.CV_32FC1);
        Filters.SetImageDataInCenterOfOtherImage(modified_match_image, HDwidth, HDheight, full_image, b_width, b_height);
        image_stack.Add(new Tuple<Mat, int>(full_image.Clone(), k));
        Log.Info($"     added to stack ->");
      }

      Log.Info("Completed building stack image");
    }

    /// <summary>
    /// The first stack map becomes correlation_image itself, replacing the zero image passed in.
    /// Every later map is merged into it by AArgMax and then released.
    /// </summary>
    private void BuildIntensityMapping(List<int> rot_LUT, List<Tuple<Mat, int>> image_stack, ref Mat correlation_image, int correlation_imageWidth, int correlation_imageHeight, ref Mat rotation_image)
    {
      int im_num = image_stack.Count;
      correlation_image = image_stack[0].Item1;
      Log.Info($"Building intensity mapping");
      for (int i = 1; i < im_num; ++i)
      {
        Mat image_slice = image_stack[i].Item1;
        AArgMax(correlation_imageWidth, correlation_imageHeight, ref correlation_image, ref rotation_image, rot_LUT, image_slice, i);
        image_slice.Release();
        Log.Info($"    rotation {rot_LUT[i]} success");
      }
    }

    /// <summary>
    /// Rotates Image
    /// </summary>
    /// <param name="image"></param>
    /// <param name="rotation"></param>
    /// <param name="fillValue"></param>
    /// <param name="bound_w"></param>
    /// <param name="bound_h"></param>
    /// <returns></returns>
    private Mat RotateImage(Mat image, double rotation, double fillValue, out int bound_w, out int bound_h)
    {
      // Expands the output to the rotated bounding box and shifts the matrix so the rotated
      // content is centred in it. WarpAffine produces an image of that bound size, filled with
      // fillValue outside the source. Example: a 100x50 image at 90 degrees gives bound_w 50 and
      // bound_h 100.
      int height = image.Height;
      int width = image.Width;

      Point2f imgCenter = new Point2f(width / 2.0f, height / 2.0f);
      Mat rotMatrix = Cv2.GetRotationMatrix2D(imgCenter, rotation, 1);
      double absCos = Math.Abs(rotMatrix.At<double>(0, 0));
      double absSin = Math.Abs(rotMatrix.At<double>(0, 1));
      bound_w = (int)(height * absSin + width * absCos);
      bound_h = (int)(height * absCos + width * absSin);

      Size bound = new Size(bound_w, bound_h);

      double dx = bound_w / 2.0 - imgCenter.X;
      double dy = bound_h / 2.0 - imgCenter.Y;

      double mod = rotMatrix.At<double>(0, 2);
      mod += dx;
      rotMatrix.Set(0, 2, mod);

      mod = rotMatrix.At<double>(1, 2);
      mod += dy;
      rotMatrix.Set(1, 2, mod);

      Log.Info($"rotated image initial size: w-{width}, h-{height}. bound size: w-{bound_w}, h-{bound_h}");
      Mat rotatedImage = new Mat(new List<int> { height, width }, image.Type());
      Scalar newFillValue = new Scalar(fillValue);
      Cv2.WarpAffine(image, rotatedImage, rotMatrix, bound, InterpolationFlags.Linear, BorderTypes.Constant, newFillValue);
      return rotatedImage;
    }

    /// <summary>
    /// Computes the same bounding box as RotateImage without warping anything. 3 is the column
    /// count of the 2x3 rotation matrix, passed where other DirectMemoryHandler calls pass an image
    /// width.
    /// </summary>
    private unsafe Size GetRotatedImageSize(int width, int height, double rotation)
    {
      Mat rotMatrix = Cv2.GetRotationMatrix2D(new Point2f(width / 2.0f, height / 2.0f), rotation, 1);
      int rotType = 3;
      double absCos = Math.Abs(DirectMemoryHandler.GetDouble(rotMatrix.DataPointer, rotMatrix.Type().Value, rotType, 0, 0, rotMatrix));
      double absSin = Math.Abs(DirectMemoryHandler.GetDouble(rotMatrix.DataPointer, rotMatrix.Type().Value, rotType, 0, 1, rotMatrix));
      int bound_w = (int)(height * absSin + width * absCos);
      int bound_h = (int)(height * absCos + width * absSin);

      return new Size(bound_w, bound_h);
    }

    #endregion

    #region OpenCV Code

    private bool ShouldCancelRun()
    {
      return cancellationToken.IsCancellationRequested;
    }

    private Mat Cv22ImageRead(string path)
    {
      Log.Info($"Reading image from {path}");
      // Every image is loaded as single-channel 8-bit grayscale, so GetMean yields 128 for it.
      Mat image = Cv2.ImRead(path, ImreadModes.Grayscale);
      Log.Info("successfully read image");
      return image;
    }

    private Mat Cv22PyrDown(Mat image, int width, int height)
    {
      // The preallocated size is replaced by PyrDown's default output of about half the source in
      // each dimension.
      Mat newImage = new Mat(new List<int> { height, width}, image.Type());
      Cv2.PyrDown(image, newImage);
      return newImage;
    }

    private Mat Cv22MatchTemplate(Mat image, Mat image2, TemplateMatchModes templateMethod, int imageWidth, int imageHeight)
    {
      DateTime matchStartTime = DateTime.Now;

      Mat matched = new Mat(new List<int> { imageHeight, imageWidth }, image.Type());

      Cv2.MatchTemplate(image, image2, matched, templateMethod);
      DateTime matchEndTime = DateTime.Now;
      // Only the time spent inside Cv2.MatchTemplate is accumulated.
      TotalMatchTemplateTime += (matchEndTime - matchStartTime).TotalSeconds;

      return matched;
    }

    private Mat Cv22GaussianBlur(Mat image, int imageWidth, int imageHeight, Size size, int sigmaX)
    {
      Mat newImage = new Mat(new List<int> { imageHeight, imageWidth }, image.Type());

      Cv2.GaussianBlur(image, newImage, size, sigmaX);

      return newImage;
    }

    #endregion

    #region Image Type
    private MatType NumPyGetImageType(Mat image)
    {
      return image.Type();
    }
    #endregion

    #region DEBUG

    /// <summary>
    /// Draws a marker circle and the rotated pattern outline at each candidate. The angle is
    /// negated before it is passed to RotatedRect.
    /// </summary>
    private void PaintLocationOnImage(Mat image, ATScriptData data, double width, double height)
    {
      foreach (FrameData frame in data.Data)
      {
        Point point = new Point(frame.X, frame.Y);
        Cv2.Circle(image, point, 4, new Scalar(255, 0, 0), 4);
        Size2f size = new Size2f(width, height);
        PainRectangleOnImage(image, point, size, -frame.R);
      }

    }

    /// <summary>
    /// Converts the four rotated corners to integer points and draws them as one closed polyline of
    /// thickness 4.
    /// </summary>
    private void PainRectangleOnImage(Mat image, Point point, Size2f size, double angle)
    {
      RotatedRect rect = new RotatedRect((Point2f)point, size, (float)angle);
      List<Point> points = new List<Point>();
      foreach (Point2f p in rect.Points())
      {
        points.Add(new Point(p.X, p.Y));
      }

      List<List<Point>> poly = new List<List<Point>> { points };
      Cv2.Polylines(image, poly, true, new Scalar(0, 255, 0), 4);
    }
    #endregion
  }
}
