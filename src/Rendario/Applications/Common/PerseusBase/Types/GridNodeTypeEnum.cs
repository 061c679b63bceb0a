namespace Rendario.Applications.Common.PerseusBase.Types
{
    /// <summary>
    ///   A collection of the different data types that a plate grid could be. 
    /// </summary>
    /// <remarks>Square is the same as Rectangle. Circle is the same as Ellipse.</remarks> 
    public enum GridNodeTypeEnum
    {
        /// <summary>
        /// An unsupported shape type.
        /// </summary>
        Unknown = 0,

        /// <summary>
        ///   The shape is square or rectangle. 
        /// </summary>
        Square  = 1,

        /// <summary>
        ///   The shape is square or rectangle. 
        /// </summary>
        Rectangle = 1,

        /// <summary>
        ///   The shape is round or ellipse. 
        /// </summary>
        Circle  = 2,
      
        /// <summary>
        ///   The shape is round or ellipse. 
        /// </summary>
        Ellipse = 2,
        
        /// <summary>
        ///   The shape is hexagonal. 
        /// </summary>
        Hexagon = 3
    }
}
