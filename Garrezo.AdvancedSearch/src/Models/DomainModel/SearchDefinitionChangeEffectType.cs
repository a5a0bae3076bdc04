namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    /// <summary>
    /// How far a definition edit reaches, from nothing to redraw, re-run or full reset.
    /// </summary>
    public enum SearchDefinitionChangeEffectType
    {
        NoAction,
        Redraw,
        RemoveAll,
        ReExecute,  // dynamically calculate and redraw results, don't store to DB
        Reset
    }
}
