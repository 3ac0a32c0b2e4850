namespace Valnonex.BizLogic.Common.Utility
{
	using System;

	public static class ProductHelper
	{
        private static string _productVersion;

		/// <summary>
		/// Returns the software product version
		/// </summary>
        public static string ProductVersion
		{
            get
            {
                // Computed once and cached; an empty result is recomputed on the next read.
                if (string.IsNullOrEmpty(_productVersion))
                {
                    Version version = null;

                    // Try to get product version from ServiceConfig
                    string productVersion = talnerex.SPS.Config.Provider.Instance["talnerex.SPS.Console-productVersion"];
                    if (!string.IsNullOrEmpty(productVersion))
                    {
                        // A configured value that isn't a valid version makes this throw.
                        version = new Version(productVersion);
                    }

                    // Otherwise use Valnonex.BizLogic.Common assembly version of the console bin
                    if (version == null)
                    {
                        version = typeof(ProductHelper).Assembly.GetName().Version;
                    }

                    // Keeps only the components given, e.g. a configured "5.2" stays "5.2".
                    _productVersion = version.ToString();
                }

                return _productVersion;
            }
		}
	}
}
