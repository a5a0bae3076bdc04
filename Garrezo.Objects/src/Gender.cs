/*
 * Declares a two-member gender enum: Male is 0 and Female is 1.
 */
namespace Garrezo.Objects
{
    public enum Gender
    {
        Male,
        Female
    }
}
