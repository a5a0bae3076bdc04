namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    /// <summary>
    /// Default implant name parts used by ConfigImplant.DefaultName: the P3P name takes the serial
    /// as {0}; the P3 name stands for the model name in "C{model}Q ({serial})".
    /// </summary>
    public static class CommonConstants
    {
        public const string P3PName = "P3P ({0})";
        public const string P3Name = "P3";
    }
}
