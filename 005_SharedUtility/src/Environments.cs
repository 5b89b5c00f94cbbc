/*
 * Enumerates environments; Invalid comes first, so it is the default value.
 */
namespace SharedUtility
{
	public enum Environments
	{
		Invalid,
		Dev,
		NonProd,
		Prod,
	}
}
