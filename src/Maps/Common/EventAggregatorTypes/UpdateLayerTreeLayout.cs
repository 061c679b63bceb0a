namespace Maps.Common.EventAggregatorTypes;

/// <summary>
/// EventAggregation payload requesting an update of the layer tree layout.
/// </summary>
public class UpdateLayerTreeLayout
{
}
