/// <summary>
/// Holds only two internal string constants and declares no other members.
/// </summary>
class ProcessedByFody
{
    internal const string FodyVersion = "6.0.5.0";
    internal const string MethodBoundaryAspect = "2.0.138";

}
