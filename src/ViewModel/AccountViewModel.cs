using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ViewModel
	{
	/// <summary>
	/// Shows one account in the account views. A snapshot: AccountSettingsViewModel.Load builds new ones.
	/// </summary>
	public class AccountViewModel
		{
		/// <summary>
		/// Creates a new instance of the <see cref="AccountViewModel"/> class.
		/// </summary>
		/// <param name="account">The <see cref="Account"/> to show.</param>
		public AccountViewModel ( Account account )
			{
			Id = account.Id;
			UserId = account.UserId;
			IdentityProvider = account.IdentityProvider;
			IsActive = account.IsActive;
			}

		public long Id { get; }

		public string UserId { get; }

		public string IdentityProvider { get; }

		public bool IsActive { get; }
		}
	}
