namespace welreNex.Controls
{
    public enum BalloonType
    {
        Help,
        Information,
        Warning,
        Error
    }
}
