namespace Garrezo.AdvancedSearch.Resources
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Resource1.resx: the built-in default searches and template names (XML).
    /// </summary>
    internal class Resource1
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager("Garrezo.AdvancedSearch.Resources.Resource1", typeof(Resource1).Assembly);
                }
                return _resourceManager;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string DefaultSearches
        {
            get { return ResourceManager.GetString("DefaultSearches", Culture); }
        }

        internal static string DefaultTemplateNames
        {
            get { return ResourceManager.GetString("DefaultTemplateNames", Culture); }
        }
    }
}
