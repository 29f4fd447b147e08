namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// An adjustable value with its limits and step.
    /// </summary>
    public class SOLNOTECRange
    {
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
        public double value { get; set; }
    }
}
