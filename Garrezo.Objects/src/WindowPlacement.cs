using System.Runtime.InteropServices;

namespace Garrezo.Objects
{
    /// <summary>
    /// Win32 WINDOWPLACEMENT, filled in place by user32 GetWindowPlacement and stored in the
    /// experiment's sampling control UI section.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class WindowPlacement
    {
        public int length = Marshal.SizeOf(typeof(WindowPlacement));
        public int flags;
        public int showCmd;
        public int minPositionX;
        public int minPositionY;
        public int maxPositionX;
        public int maxPositionY;
        public int normalPositionLeft;
        public int normalPositionTop;
        public int normalPositionRight;
        public int normalPositionBottom;
    }
}
