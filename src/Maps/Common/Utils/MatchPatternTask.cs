/*
 * Runs a template search for one pattern image inside a larger input image and returns the
 * accepted hits in normalized coordinates. Callers set the properties and then call Run, which
 * takes the raw images (from the adorned images if no raw ones are set), recodes both to 16-bit
 * unsigned, and passes the filter, rotation, acceptance and scale settings to the library matcher.
 * TranslateCollection then drops weak hits and hits whose pattern box sticks out past the image
 * edge by more than the clipping allowance. The hits become MatchResult items, and the matcher's
 * result image is kept in MatchImage.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Rendario.ImageProcessing;
using Rendario.ImageProcessing.Interface;
using Rendario.ImageProcessing.Interface.Raw;
using Maps.Common.Types;

namespace Maps.Common.Utils
{
    public class MatchPatternTask
    {
        public AdornedImage InputImage { get; set; }
        public RawImage InputRawImage { get; set; }
        public AdornedImage PatternImage { get; set; }
        public RawImage PatternRawImage { get; set; }
        /// <summary>
        /// Written by Run: the matcher's result image on success, or an empty AdornedImage when the
        /// match throws.
        /// </summary>
        public AdornedImage MatchImage { get; set; }
        
        public int ExpectedNumberOfMatches { get; set; }
        public double ScoreThreshold { get; set; }
        public double Scale { get; set; }
        public PatternMatchFilters FilterToApply { get; set; }
        public bool EdgeDetect { get; set; }
        public double FilterDeviation { get; set; }
        
        /// <summary>
        /// Pixels of the pattern that may fall outside the input image before a hit is dropped; 0
        /// means the whole pattern must fit inside.
        /// </summary>
        public int MaxClippedWidth { get; set; }
        public int MaxClippedHeight { get; set; }
        
        public bool RotationalCorrectionEnabled { get; set; }
        /// <summary>
        /// Angles are in radians, like the defaults set in the constructor.
        /// </summary>
        public double NominalAngle { get; set; }
        public double SearchRangeAngle { get; set; }
        public double IncrementAngle { get; set; }

        const int ColorDepth = 16;
        const double DefaultScalingFactor = 1.0;
        const double DegreeToRadian = Math.PI/180.0;

        public MatchPatternTask()
        {
            ExpectedNumberOfMatches = 1;
            ScoreThreshold = 0;
            Scale = DefaultScalingFactor;
            FilterToApply = PatternMatchFilters.None;
            FilterDeviation = 1;

            ScoreThreshold = 0;

            MaxClippedWidth = 0;
            MaxClippedHeight = 0;
            
            RotationalCorrectionEnabled = false;
            NominalAngle = 0;
            // 10 degrees of search range and 0.1 degree steps, both converted to radians.
            SearchRangeAngle = 10 * DegreeToRadian;
            IncrementAngle = 0.1 * DegreeToRadian;

            EdgeDetect = false;
        }

        public MatchResultList Run()
        {
            // A raw image that is already set wins over the adorned one. Because the resolved raw
            // image is stored back into the property, a later Run reuses it even if InputImage has
            // been changed since.
            if (InputRawImage == null)
            {
                if (InputImage == null)
                {
                    throw new Exception("Attempted pattern match without input image. (null reference)");

                }

                InputRawImage = InputImage.Image;
            }
            if (PatternRawImage == null)
            {
                if (PatternImage == null)
                {
                    throw new Exception("Attempted pattern match without reference pattern. (null reference image)");
                }

                PatternRawImage = PatternImage.Image;
            }

            IImagePatternMatch rawImagePatternMatcher = ImgProc.GetIRawImageProcessing().FeatureAlignment.GetPatternMatcher();
            rawImagePatternMatcher.MatchStrategy =
                new PatternMatchAlgorithm
                {
                    Standard = true,
                    DeteriorationCorrection = true,
                    DeteriorationThreshold = 1.0,
                };
            // An empty rectangle is passed as the pattern location.
            rawImagePatternMatcher.PatternLocation = System.Drawing.Rectangle.Empty;
            rawImagePatternMatcher.MatchStrategy.FilterToApply = FilterToApply;
            rawImagePatternMatcher.MatchStrategy.FilterDeviation = FilterDeviation;
            rawImagePatternMatcher.MatchStrategy.EdgeDetect = EdgeDetect;

            var rawImageProcessor = new RIPL();
            // Both images are recoded to the same 16-bit unsigned layout before they reach the
            // matcher.
            rawImagePatternMatcher.InputImage = rawImageProcessor.Conversions.Recode(InputRawImage, RIPL.Reformat_Layout.Auto, ColorDepth, RawImage.Encoding.UnSigned);
            rawImagePatternMatcher.PatternImage = rawImageProcessor.Conversions.Recode(PatternRawImage, RIPL.Reformat_Layout.Auto, ColorDepth, RawImage.Encoding.UnSigned);

            // The matcher is capped at ExpectedNumberOfMatches hits. ScoreThreshold is applied
            // here and again in TranslateCollection.
            Acceptance acceptance = new AcceptByThreshold
            {
                MaxNumberOfMatches = ExpectedNumberOfMatches,
                Threshold = ScoreThreshold
            };
            rawImagePatternMatcher.Acceptance = acceptance;
            
            rawImagePatternMatcher.MatchStrategy.EnableRotationCorrection = RotationalCorrectionEnabled;
            rawImagePatternMatcher.MatchStrategy.NominalRotation = NominalAngle;
            rawImagePatternMatcher.MatchStrategy.RangeOfRotation = SearchRangeAngle;
            rawImagePatternMatcher.MatchStrategy.IncrementOfRotation = IncrementAngle;

            // The pattern is resampled only when Scale differs from 1 beyond the delta allowed by
            // DoubleEqualsWithDelta. The pattern descriptor passed to TranslateCollection is then
            // the scaled size.
            if (!Types.Decimal.DoubleEqualsWithDelta(Scale, DefaultScalingFactor))
            {
                rawImagePatternMatcher.PatternImage = ScaleImage(rawImageProcessor, rawImagePatternMatcher.PatternImage, Scale);
            }

            MatchResultList result;
            try
            {
                var imagePatternMatchResult = rawImagePatternMatcher.Execute();
                result = TranslateCollection(imagePatternMatchResult, rawImagePatternMatcher.InputImage.Descriptor, rawImagePatternMatcher.PatternImage.Descriptor);
                MatchImage = new AdornedImage(imagePatternMatchResult.MatchImage);
            }
            catch(Exception)
            {
                result = new MatchResultList();
                MatchImage = new AdornedImage();
            }
            return result;
        }

        /// <summary>
        /// Turns the matcher's hits into results centred on the image. Each position is divided by
        /// the image size and shifted so that (0,0) is the image centre, x runs from -0.5 to 0.5
        /// left to right, and y runs from 0.5 at the top to -0.5 at the bottom.
        /// </summary>
        private MatchResultList TranslateCollection(IImageMatchResults matchResults, RawImage.DescriptorData imageSize, RawImage.DescriptorData patternSize)
        {
            MatchResultList matchResultList = new MatchResultList();
            foreach (Match match in matchResults.ResultCollection)
            {
                // Only scores strictly above the threshold are kept; a score equal to the
                // threshold is skipped.
                if (match.Score <= ScoreThreshold)
                {
                    continue;
                }

                // Example: with a width of 1000, X = 750 gives 0.25; with a height of 800, Y = 200
                // gives -0.25 + 0.5 = 0.25.
                double x = (match.Position.X/imageSize.Width) - 0.5;
                double y = -(match.Position.Y /imageSize.Height) + 0.5;
                Point location = new Point(x, y);

                double patternWidthNormalized = (double)patternSize.Width/imageSize.Width;
                double patternHeightNormalized = (double)patternSize.Height / imageSize.Height;

                double maxClippedWidthNormalized = (double)MaxClippedWidth / imageSize.Width;
                double maxClippedHeightNormalized = (double)MaxClippedHeight / imageSize.Height;

                // Each test drops a hit whose pattern edge lies beyond an image edge by more than
                // the clipping allowance. Example: image width 1000, pattern width 200 (0.2) and
                // MaxClippedWidth 50 (0.05); x = -0.4 gives -0.4 - 0.1 + 0.05 = -0.45 and is kept,
                // while x = -0.46 gives -0.51 and is dropped.
                if (x - patternWidthNormalized/2.0 + maxClippedWidthNormalized < -0.5) continue;
                if (x + patternWidthNormalized/2.0 - maxClippedWidthNormalized > 0.5) continue;
                if (y - patternHeightNormalized/2.0 + maxClippedHeightNormalized < -0.5) continue;
                if (y + patternHeightNormalized/2.0 - maxClippedHeightNormalized > 0.5) continue;
                
                // The rotation is read by casting it through Quantity to a double.
                var result = new MatchResult(match.Score, location, (double)(Quantity)match.Rotation);
                matchResultList.Add(result);
            }
            return matchResultList;
        }

        /// <summary>
        /// Convert.ToInt32 rounds halves to even, so a width of 101 at scale 0.5 (50.5) becomes 50.
        /// </summary>
        private static RawImage ScaleImage(RIPL rawImageProcessor, RawImage image, double scale)
        {
            var width = System.Convert.ToInt32(image.Descriptor.Width * scale);
            var height = System.Convert.ToInt32(image.Descriptor.Height * scale);
            return rawImageProcessor.Geometric.Scale(image, new System.Drawing.Size(width, height));
        }

    }

    /// <summary>
    /// Immutable result holding the score, the centred normalized location from
    /// TranslateCollection, and the rotation.
    /// </summary>
    public class MatchResult
    {
        public MatchResult(double matchScore, Point matchLocation, double matchRotation)
        {
            Score = matchScore;
            Location = matchLocation;
            Rotation = matchRotation;
        }

        public double Score { get; }
        public Point Location { get; }
        public double Rotation { get; }
    }

    public class MatchResultList : List<MatchResult>
    {

    }
}
