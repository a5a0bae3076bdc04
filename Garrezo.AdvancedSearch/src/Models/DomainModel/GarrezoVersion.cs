/*
 * Two versions with implicit values 0 and 1; Garrezo5X is the default.
 */
namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum GarrezoVersion
    {
        Garrezo5X,
        Garrezo6X,
    }
}
