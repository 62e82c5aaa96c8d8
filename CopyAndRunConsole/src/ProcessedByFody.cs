/// <summary>
/// Holds version strings for the Fody and Costura build weaving tools.
/// </summary>
class ProcessedByFody {
    internal const string FodyVersion = "4.0.2.0";
    internal const string Costura = "3.3.3.0";
}
