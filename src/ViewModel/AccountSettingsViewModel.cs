using Welnodor.WebPortalClient.Models;
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.ViewModel
	{
	/// <summary>
	/// Provides the accounts of the client for the account views.
	/// </summary>
	public class AccountSettingsViewModel : ViewModelBase
		{
		readonly WebPortalClient _client;

		/// <summary>
		/// Creates a new instance of the <see cref="AccountSettingsViewModel"/> class.
		/// </summary>
		/// <param name="client">The <see cref="WebPortalClient"/>.</param>
		/// <param name="configuration">The <see cref="AccountSettingsConfiguration"/>.</param>
		public AccountSettingsViewModel ( WebPortalClient client, AccountSettingsConfiguration configuration )
			{
			_client = client ?? throw new ArgumentNullException(nameof(client));
			Configuration = configuration;
			Accounts = new ObservableCollection<AccountViewModel>();
			Load();
			}

		/// <summary>
		/// Gets the <see cref="AccountSettingsConfiguration"/>.
		/// </summary>
		public AccountSettingsConfiguration Configuration { get; }

		/// <summary>
		/// Gets the accounts of the client.
		/// </summary>
		public ObservableCollection<AccountViewModel> Accounts { get; }

		/// <summary>
		/// Fills <see cref="Accounts"/> again from the client's account list.
		/// </summary>
		public void Load ( )
			{
			Accounts.Clear();
			foreach (Account account in _client.GetAccountList())
				Accounts.Add(new AccountViewModel(account));
			}

		/// <summary>
		/// Removes the account from the client. The client's AccountRemoved event reloads the list.
		/// </summary>
		/// <param name="accountId">The id of the account to remove.</param>
		public Task RemoveAccountAsync ( long accountId ) =>
			_client.RemoveAccountAsync(accountId);
		}
	}
