/*
 * Keys for sorting implants: model, serial, name or jack.
 */
namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    public enum ImplantSortMethodEnum
    {
        ByModel = 0,
        BySerial = 1,
        ByName = 2,
        ByJack = 3
    }
}
