using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
	/// <summary>
	/// Calls go through IDispatch by DispId, so the DispId values must stay as they are;
	/// TypeIdentifier lets this embedded type match other copies with the same GUID.
	/// </summary>
	[ComImport]
	[Guid("000C1090-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifier]
	public interface Installer
	{
		//
		// Summary:
		//     Returns the InstallState associated with the specified product for the current
		//     user.
		//
		// Parameters:
		//   Product:
		//     The product code of the product for which to retrieve state.
		[DispId(17)]
		[IndexerName("ProductState")]
		MsiInstallState this[[In] [MarshalAs(UnmanagedType.BStr)] string Product] { [DispId(17), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] get; }

		//
		// Summary:
		//     Returns installation information about a product.
		//
		// Parameters:
		//   Product:
		//     The product code of the product for which to retrieve information.
		//
		//   Attribute:
		//     The name of the information to retrieve.
		[DispId(18)]
		[return: MarshalAs(UnmanagedType.BStr)]
		[SpecialName]
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		string get_ProductInfo([In] [MarshalAs(UnmanagedType.BStr)] string Product, [In] [MarshalAs(UnmanagedType.BStr)] string Attribute);
	}
}
namespace WindowsInstaller
{
	/// <summary>
	/// Type equivalence matches on this scope GUID and name, so both strings must stay unchanged.
	/// </summary>
	[TypeIdentifier("000c1092-0000-0000-c000-000000000046", "WindowsInstaller.MsiInstallState")]
	public enum MsiInstallState
	{
		msiInstallStateNotUsed = -7,
		msiInstallStateBadConfig = -6,
		msiInstallStateIncomplete = -5,
		msiInstallStateSourceAbsent = -4,
		msiInstallStateInvalidArg = -2,
		msiInstallStateUnknown = -1,
		msiInstallStateBroken = 0,
		/// <summary>
		/// Advertised and Removed share the value 1, so a switch cannot list both, and ToString may
		/// return either name.
		/// </summary>
		msiInstallStateAdvertised = 1,
		msiInstallStateRemoved = 1,
		msiInstallStateAbsent = 2,
		msiInstallStateLocal = 3,
		msiInstallStateSource = 4,
		msiInstallStateDefault = 5
	}
}
