/*
 * Holds the file format's magic number and version as constants.
 */
namespace App.Internal
{
    internal class FileFormatConstants
    {
        public const uint MagicNumber = 0xAA5555AF;
        public const int FormatVersion = 2;

    }
}
