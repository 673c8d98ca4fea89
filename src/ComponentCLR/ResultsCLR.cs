namespace ComponentCLR
{
    /// <summary>
    /// Results of one native calculation, as TorusMontecarloCLR.Calculate returns them.
    /// </summary>
    public class ResultsCLR
    {
        public double W { get; set; }
        public double dW { get; set; }
        public double X { get; set; }
        public double dX { get; set; }
        public double Y { get; set; }
        public double dY { get; set; }
        public double Z { get; set; }
        public double dZ { get; set; }
    }
}
