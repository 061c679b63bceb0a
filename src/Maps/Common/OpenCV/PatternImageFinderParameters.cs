/*
 * Holds the immutable search settings passed to PatternImageFinder.Run. Any constructor argument
 * left out takes its value from Defaults.
 */
namespace Maps.Common.OpenCV
{
  public class PatternImageFinderParameters
  {
    public double RelativeStartThreshold { get; }
    /// <summary>
    /// Maximum number of peaks kept at the coarsest level.
    /// </summary>
    public int MaxLocations { get; }
    /// <summary>
    /// Multiplied by the smaller side of the coarsest pattern level to set the minimum spacing
    /// between peaks.
    /// </summary>
    public double RelativeDistance { get; }
    /// <summary>
    /// Angle step in degrees at the coarsest level. Finer levels use half of it, at least 1.
    /// </summary>
    public double StartRotationStep { get; }
    public double RotationStart { get; }
    public double RotationStop { get; }

    public PatternImageFinderParameters(double relativeStartThreshold = Defaults.RelativeStartThreshold,
                                        int maxLocations = Defaults.MaxLocations,
                                        double relativeDistance = Defaults.RelativeDistance,
                                        double startRotationStep = Defaults.StartRotationStep,
                                        double rotationStart = Defaults.RotationStart,
                                        double rotationStop = Defaults.RotationStop)
    {
      RelativeStartThreshold = relativeStartThreshold;
      MaxLocations = maxLocations;
      RelativeDistance = relativeDistance;
      StartRotationStep = startRotationStep;
      RotationStart = rotationStart;
      RotationStop = rotationStop;
    }
    public static class Defaults
    {
      /// <summary>
      /// Relative peak threshold at the coarsest level only; finer levels use a fixed 0.5.
      /// </summary>
      public const double RelativeStartThreshold = 0.6;
      public const int MaxLocations = 300;
      public const double RelativeDistance = 0.7;
      public const double StartRotationStep = 3;
      /// <summary>
      /// The range in degrees. A step of 3 from -179 reaches 181 before the loop stops.
      /// </summary>
      public const double RotationStart = -179;
      public const double RotationStop = 179;
    }
  }
}
