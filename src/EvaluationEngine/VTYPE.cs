namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// A variable type; a vO... type marks an output variable.
    /// </summary>
    public enum VTYPE
    {
        VARIANT,
        vOTXT,
        vOINT2,
        vOINT4,
        vOINT2_4,
        vOINT8,
        vODATE,
        vODATETIME,
        vONUMERIC,
        vOBOOL,
        vOPICTURE,
        vOTABLE,
        VTADODB_CONNECTION
    }
}
