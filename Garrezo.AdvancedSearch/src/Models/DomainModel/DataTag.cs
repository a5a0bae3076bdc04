namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    /// <summary>
    /// Algorithm keys of tagged data in Search.AlgoChannelDict. Templates are offered only for the Marker
    /// algorithm (SearchEditorEntry.UpdateFunctions), so template data is keyed by its code.
    /// </summary>
    public enum DataTag
    {
        Template = AlgorithmType.Marker
    }
}
