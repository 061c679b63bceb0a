namespace Maps.Common.OpenCV
{
  /// <summary>
  /// One place where the pattern was found: its centre in search-image pixels, its size and its
  /// rotation.
  /// </summary>
  public class FoundSectionData
  {
    public FoundSectionData(double x, double y, int width, int height, double rotation)
    {
      X = x;
      Y = y;
      Width = width;
      Height = height;
      Rotation = rotation;
    }

    public double X { get; }

    public double Y { get; }

    public int Width { get; }

    public int Height { get; }

    public double Rotation { get; }
  }
}
