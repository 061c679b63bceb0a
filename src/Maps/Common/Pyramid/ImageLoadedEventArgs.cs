using System;

namespace Maps.Common.Pyramid
{
    /// <summary>
    /// A queued tile has been loaded.
    /// </summary>
    public class ImageLoadedEventArgs : EventArgs
    {
        public System.Drawing.Image Image { get; set; }
        public int Level { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
    }

    /// <summary>
    /// Loading a queued tile failed.
    /// </summary>
    public class ImageLoadErrorArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public int Level { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
    }
}
