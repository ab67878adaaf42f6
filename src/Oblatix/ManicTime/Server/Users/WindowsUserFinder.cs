using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Windows;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
	[SupportedOSPlatform("windows")]
	public WindowsUser? Find(string username)
	{
		// A bare name gets the machine's NetBIOS domain prefix; DOMAIN\name and name@domain forms
		// are passed through unchanged.
		var queryUsername = username.Contains('\\') || username.Contains('@')
			? username
			: SharedWindowsHelper.GetMachineNetBiosDomain() + @"\" + username;

		var account = new NTAccount(queryUsername);
		try
		{
			// Going through the SID yields the canonical account name; any SystemException,
			// including an unmapped name, gives null.
			return FindByIdentityReference(account.Translate(typeof(SecurityIdentifier)));
		}
		catch (SystemException)
		{
			return null;
		}
	}

	[SupportedOSPlatform("windows")]
	public WindowsUser? FindBySecurityId(string securityIdentifier)
	{
		// A malformed SID string throws here; it is not caught.
		return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
	}

	[SupportedOSPlatform("windows")]
	public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
	{
		return Task.Run(() =>
		{
			try
			{
				// The local machine store is tried before the domain, and the first non-null
				// display name wins.
				var contextTypes = new[] { ContextType.Machine, ContextType.Domain };
				foreach (var contextType in contextTypes)
				{
					cancellationToken.ThrowIfCancellationRequested();

					var displayName = GetDisplayName(securityIdentifier, contextType);

					cancellationToken.ThrowIfCancellationRequested();

					if (displayName != null)
					{
						return displayName;
					}
				}
			}
			catch (Exception ex)
			{
				// Errors, including a cancellation raised inside the loop, are logged and the task
				// completes with null.
				ApplicationLog.WriteError(ex);
			}

			return null;
		}, cancellationToken);
	}

	[SupportedOSPlatform("windows")]
	public bool TryFindCommonName(string name, out string commonName)
	{
		// Like the display name: the local machine store first, then the domain; a failure in
		// one context is logged and the other is still tried.
		foreach (var contextType in new[] { ContextType.Machine, ContextType.Domain })
		{
			try
			{
				using var p = new PrincipalContext(contextType);
				using var principal = UserPrincipal.FindByIdentity(p, name);
				if (principal?.Name != null)
				{
					commonName = principal.Name;
					return true;
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}

		commonName = null;
		return false;
	}

	[SupportedOSPlatform("windows")]
	private string? GetDisplayName(string securityIdentifier, ContextType contextType)
	{
		try
		{
			using var p = new PrincipalContext(contextType);
			using var principal = UserPrincipal.FindByIdentity(p, securityIdentifier);
			if (principal != null)
			{
				// DisplayName may itself be null, in which case the next context is tried.
				return principal.DisplayName;
			}
		}
		catch (Exception ex)
		{
			// A failure in one context is logged so the other context can still be tried.
			ApplicationLog.WriteError(ex);
		}

		return null;
	}

	[SupportedOSPlatform("windows")]
	private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
	{
		try
		{
			var ntAccount = identityReference.Translate(typeof(NTAccount));
			return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetDisplayNameAsync);
		}
		catch (IdentityNotMappedException)
		{
			return null;
		}
	}
}
