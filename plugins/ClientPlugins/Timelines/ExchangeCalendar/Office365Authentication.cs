/*
 * Gets Microsoft Graph access tokens through MSAL and hands each result, with the serialized token
 * cache, to a shared Office365Credentials instance. RefreshTokenSilentlyAsync first copies the
 * stored cache bytes from those credentials. It then either signs in interactively, or rebuilds
 * the MSAL cache from those bytes and tries a silent token request, falling back to the sign-in
 * prompt when MSAL requires user interaction.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

using Finkit.ManicTime.Shared.Logging;

using Microsoft.Identity.Client;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
	private readonly Office365Credentials _globalCredentials;
	/// <summary>
	/// Holds the serialized MSAL cache between the cache hooks and the calls that save it to the
	/// credentials.
	/// </summary>
	private byte[] _serializedTokenCache;
	private const string SerializedTokenCacheFormat = "MsalV3";

	public Office365Authentication(Office365Credentials globalCredentials)
	{
		_globalCredentials = globalCredentials;
	}

	public async Task AuthenticateAsync(CancellationToken cancellationToken)
	{
		IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
		                                                                                 .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs)
		                                                                                 .WithRedirectUri(AuthenticationConstants.ReplyUri)
		                                                                                 .Build();
		// Only the after-access hook is set here, so interactive sign-in starts from an empty
		// in-memory cache; the bytes saved are what it writes, or the previous field value if
		// nothing changed.
		publicClientApplication.UserTokenCache.SetAfterAccess(AfterAccessNotification);
		AuthenticationResult authResult = await publicClientApplication.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);
		_globalCredentials.SetGlobalCredentials(authResult, _serializedTokenCache, SerializedTokenCacheFormat);
	}

	private void LoadFromCache(TokenCacheNotificationArgs args)
	{
		// When this is null the cache stays empty, so a silent request finds no account.
		if (_serializedTokenCache != null)
		{
			try
			{
				args.TokenCache.DeserializeMsalV3(_serializedTokenCache);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				// If the MsalV3 read fails, the bytes are retried as AdalV3; a second failure is
				// only logged and not rethrown.
				try
				{
					args.TokenCache.DeserializeAdalV3(_serializedTokenCache);
				}
				catch (Exception ex2)
				{
					ApplicationLog.WriteError(ex2);
				}
			}
		}
	}

	private void AfterAccessNotification(TokenCacheNotificationArgs args)
	{
		// Serializing only on change keeps the previous bytes when an access just read the cache.
		if (args.HasStateChanged)
		{
			_serializedTokenCache = args.TokenCache.SerializeMsalV3();
		}
	}

	public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
	{
		// Copied first so LoadFromCache sees the stored cache.
		_serializedTokenCache = _globalCredentials.SerializedTokenCache;
		if (shouldAuthenticate)
		{
			await AuthenticateAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		else
		{
			try
			{
				IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
				                                                                                 .WithRedirectUri(AuthenticationConstants.ReplyUri)
				                                                                                 .Build();
				publicClientApplication.UserTokenCache.SetBeforeAccess(LoadFromCache);
				publicClientApplication.UserTokenCache.SetAfterAccess(AfterAccessNotification);
				IEnumerable<IAccount> accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(continueOnCapturedContext: false);
				// FirstOrDefault gives null when the cache holds no account; MSAL reports that
				// case as MsalUiRequiredException, which leads to the interactive fallback.
				AuthenticationResult authResult = await publicClientApplication.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();
				_globalCredentials.SetGlobalCredentials(authResult, _serializedTokenCache, SerializedTokenCacheFormat);
			}
			catch (Exception ex)
			{
				if (ex is MsalUiRequiredException)
				{
					await AuthenticateAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				}
				else
				{
					// Any other failure is logged and rethrown without prompting the user.
					ApplicationLog.WriteError(ex);
					throw;
				}
			}
		}
	}
}
