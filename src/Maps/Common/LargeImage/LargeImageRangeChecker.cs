/*
 * Tests coordinates and rectangles against the width and height of one large image, reading them
 * from the image on each call rather than caching them. A single coordinate must lie in 0 to
 * size-1. A span must start at 0 or more and end at or before the size. The Throw methods raise
 * ArgumentOutOfRangeException under the given parameter name when the matching check fails.
 */
using System;
using System.Drawing;

namespace Maps.Common.LargeImage
{
    public class LargeImageRangeChecker
    {
        private ILargeImage LargeImage { get; set; }
        private int Width { get { return LargeImage.Width; } }
        private int Height { get { return LargeImage.Height; } }

        public LargeImageRangeChecker( ILargeImage image )
        {
            LargeImage = image;
        }

        /// <summary>
        /// Valid positions run from 0 to Width-1, so on a zero-width image every x fails.
        /// </summary>
        public bool CheckRangeX( int x )
        {
            if ( x < 0 || x > Width - 1 )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The span end is exclusive. With Width 100, x 90 and width 10 pass because 90+10 = 100,
        /// while width 11 fails. Width 0 passes for any x from 0 to Width, including x equal to
        /// Width.
        /// </summary>
        public bool CheckRangeX( int x, int width )
        {
            if ( width < 0 )
            {
                return false;
            }

            return ( x >= 0 && x + width <= Width );
        }

        public bool CheckRangeY( int y )
        {
            if ( y < 0 || y > Height - 1 )
            {
                return false;
            }

            return true;
        }

        public bool CheckRangeY( int y, int height )
        {
            if ( height < 0 )
            {
                return false;
            }

            return ( y >= 0 && y + height <= Height );
        }

        /// <summary>
        /// Both spans must pass, so an empty rectangle placed at (Width, Height) is accepted.
        /// </summary>
        public bool CheckRange( Rectangle rect )
        {
            return CheckRangeX( rect.X, rect.Width )
                && CheckRangeY( rect.Y, rect.Height );
        }

        public void ThrowIfExceedingImageBounds( Rectangle rect, String paramName )
        {
            if ( !CheckRange( rect ) )
            {
                throw new ArgumentOutOfRangeException( paramName, "Rectangle exceeds image boundaries" );
            }
        }

        public void ThrowIfExceedingImageBounds( int x, int y, int width, int height, String paramName )
        {
            if ( !CheckRange( new Rectangle( x, y, width, height ) ) )
            {
                throw new ArgumentOutOfRangeException( paramName, "Rectangle exceeds image boundaries" );
            }
        }

        public void ThrowIfXExceedsImageBounds( int x, String paramName )
        {
            if ( !CheckRangeX( x ) )
            {
                throw new ArgumentOutOfRangeException( paramName, "Coordinate does not fall within image boundaries" );
            }
        }

        public void ThrowIfYExceedsImageBounds( int y, String paramName )
        {
            if ( !CheckRangeY( y ) )
            {
                throw new ArgumentOutOfRangeException( paramName, "Coordinate does not fall within image boundaries" );
            }
        }
    }
}
