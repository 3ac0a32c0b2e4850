namespace Valnonex.BizLogic.Common
{
    using Valnonex.Resources;
    using Valnonex.Contracts.Platform.WindowsInstaller;
    using System;

    /// <summary>
    /// Drives the Windows Installer COM automation object created by ProgID, so it works only on
    /// Windows.
    /// </summary>
    public class WindowsInstallerHelper
    {

        const string _propertyVersionMajor = "VersionMajor";
        const string _propertyVersionMinor = "VersionMinor";

        private readonly WindowsInstaller.Installer _installer;

        public WindowsInstallerHelper()
        {
            var windowsInstallerTypeName = "WindowsInstaller.Installer";

            Type windowsInstaller = Type.GetTypeFromProgID(windowsInstallerTypeName);

            // If the ProgID is not registered, GetTypeFromProgID returns null and CreateInstance
            // throws.
            this._installer = (WindowsInstaller.Installer)Activator.CreateInstance(windowsInstaller);
        }

        /// <summary>
        /// Check if a product is installed.
        /// </summary>
        /// <param name="productID">The product ID as defined in WiX/MSI.</param>
        public bool IsProductInstalled(string productID)
        {
            // States ordered below INSTALLSTATE_SOURCE count as not installed.
            return (int)this._installer[productID] >= (int)ProductInstallState.INSTALLSTATE_SOURCE;
        }

        /// <summary>
        /// Check if a product is installed and has at least the specified major version.
        /// </summary>
        /// <param name="productID">The product ID as defined in WiX/MSI.</param>
        /// <param name="minimalMajorVersion">Minimal major version of the product.</param>
        public bool IsProductInstalled(string productID, int minimalMajorVersion)
        {
            int actualMajorVersion;
            if (!this.IsProductInstalled(productID)) return false;
            // A missing or non-numeric VersionMajor gives false rather than an exception.
            if (!int.TryParse(this._installer.get_ProductInfo(productID, _propertyVersionMajor), out actualMajorVersion)) return false;
            if (actualMajorVersion < minimalMajorVersion) return false;

            return true;
        }

        /// <summary>
        /// Check if a product is installed and has at least the specified version.
        /// </summary>
        /// <param name="productID">The product ID as defined in WiX/MSI.</param>
        /// <param name="minimalMajorVersion">Minimal major version of the product.</param>
        /// <param name="minimalMinorVersion">Minimal minor version of the product.</param>
        public bool IsProductInstalled(string productID, int minimalMajorVersion, int minimalMinorVersion)
        {
            int actualMajorVersion;
            int actualMinorVersion;
            if (!this.IsProductInstalled(productID)) return false;
            if (!int.TryParse(this._installer.get_ProductInfo(productID, _propertyVersionMajor), out actualMajorVersion)) return false;
            if (!int.TryParse(this._installer.get_ProductInfo(productID, _propertyVersionMinor), out actualMinorVersion)) return false;
            if (actualMajorVersion < minimalMajorVersion) return false;
            // Minor is compared only when the majors are equal. E.g. a minimum of 5.3 accepts 6.0
            // and 5.3 but rejects 5.2.
            if (actualMajorVersion == minimalMajorVersion && actualMinorVersion < minimalMinorVersion) return false;

            return true;
        }
    }
}
