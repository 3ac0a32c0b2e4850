/*
 * Defines integer-backed gender values; only zero and two are defined.
 */
namespace Valnonex.BizLogic.Common.UserProfile
{
	public enum GenderType
	{
		Unknown = 0,
		Female = 2
	}
}
