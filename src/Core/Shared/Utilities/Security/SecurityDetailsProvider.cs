/*
 * Reports the current Windows account name and whether its principal is in the built-in
 * Administrators role.
 */
namespace Core.Shared.Utilities.Security
{
	using System.Security.Principal;
	using Core.Shared.Utilities.Interfaces.Security;

	public sealed class SecurityDetailsProvider : ISecurityDetailsProvider
	{
		public (string Name, bool Elevated) GetCurrentIdentityDetails()
		{
			var identity = WindowsIdentity.GetCurrent();
			var principal = new WindowsPrincipal(identity);
			var runAsAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);
			return (identity.Name, runAsAdministrator);
		}
	}
}
