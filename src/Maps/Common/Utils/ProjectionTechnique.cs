/*
 * Selects between the two projection techniques, Mip and Aip.
 */
namespace Maps.Common.Utils
{
    public enum ProjectionTechnique
    {
        Mip,
        Aip
    }
}
