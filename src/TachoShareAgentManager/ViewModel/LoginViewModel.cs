/*
 * Backs a login screen. It runs the login call on a background task and maps any failure to a
 * localized error message shown through ShowError and ErrorMessage. It also switches the current
 * thread's culture when a language is picked. Login success raises NavigationChanged and failure
 * raises LoginFailed; both are raised from a continuation on the synchronization context that was
 * current when Login ran. The language list is one static, sorted list shared by every instance.
 */
#region Usings


using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using TachoShareAgent;


#endregion Usings


namespace TachoShareAgentManager.ViewModel
{
	public class LoginViewModel : ViewModelBase
	{
		#region Members

		private ITachoShareManager tachoshareManager;
		/// <summary>
		/// Starts false, so the first assignment to SelectedLanguage never raises LanguageChanged.
		/// Every assignment then sets it true, and setLanguage resets it to false before it
		/// assigns.
		/// </summary>
		bool isLanguageChanged;


		/// <summary>
		/// Static field initializers run before the static constructor, so the list is filled,
		/// still in this written order, when DEFAULT_LANGUAGE is taken from index 0.
		/// </summary>
		private static readonly List<Components.LanguageComboBoxItem> languagesList = new List<Components.LanguageComboBoxItem>
		{
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "English", displayName = "English", code = "en-GB", icon = "EnglishUKIconDrawingImage" } ),
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "Spanish", displayName = "Español", code = "es-ES", icon = "SpanishIconDrawingImage" } ),
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "Portuguese", displayName = "Português", code = "pt-PT", icon = "PortugueseIconDrawingImage" } ),
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "French", displayName = "Français", code = "fr-FR", icon = "FrenchIconDrawingImage" } ),
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "German", displayName = "Deutsch", code = "de-DE", icon = "GermanIconDrawingImage" } ),
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "Danish", displayName = "Dansk", code = "da-DK", icon = "DanishIconDrawingImage" } ),
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "Dutch", displayName = "Nederlands", code = "nl-NL", icon = "DutchIconDrawingImage" } ),
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "Swedish", displayName = "Svenska", code = "sv-SE", icon = "SwedishIconDrawingImage" } ),
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "Italian", displayName = "Italiano", code = "it-IT", icon = "ItalianIconDrawingImage" } ),
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "Polish", displayName = "Polsku", code = "pl-PL", icon = "PolishIconDrawingImage" } ),
			new Components.LanguageComboBoxItem(new TachoShareAgent.Model.Language { name = "Czech", displayName = "Český", code = "cs-CZ", icon = "CzechIconDrawingImage" } )
		};
		public static readonly Components.LanguageComboBoxItem DEFAULT_LANGUAGE;
		private bool showError;
		private string errorMessage;

		public string wfAccount { get; set; }
		public string wfUser { get; set; }
		public string wfPassword { get; set; }

		/// <summary>
		/// Readable only inside the class, where it is passed to the manager's Login call.
		/// </summary>
		public bool RememberMe { private get; set; }
		#endregion Members

		#region Constructors
		/// <summary>initializes a new instance of the <see cref="LoginViewModel" /> class.
		/// </summary>
		public LoginViewModel(ITachoShareManager agentManager)
		{
			ShowError = false;

			this.loginCommand = new CommandBase(param => Login());
			this.loginCanceled = new CommandBase(param => OnLoginCanceled(this, new EventArgs()));

			this.tachoshareManager = agentManager;

		}

		static LoginViewModel()
		{
			// Taken before sorting, so the default is the English item and not whichever item
			// sorts first.
			LoginViewModel.DEFAULT_LANGUAGE = LoginViewModel.languagesList[0];

			// Orders the items by displayName for the combo box, so Český, Dansk and Deutsch come
			// before English.
			languagesList.Sort(delegate (Components.LanguageComboBoxItem x, Components.LanguageComboBoxItem y)
			{
				return x.ItemLanguage.displayName.CompareTo(y.ItemLanguage.displayName);
			});
		}

		#endregion Constructors

		#region Properties

		public bool ShowError
		{
			get { return showError; }
			set
			{
				showError = value;
				OnPropertyChanged("ShowError");
			}
		}

		public string ErrorMessage
		{
			get { return errorMessage; }
			set
			{
				errorMessage = value;
				OnPropertyChanged("ErrorMessage");
			}
		}

		public List<Components.LanguageComboBoxItem> languages
		{
			// Returns the shared static list itself, so every instance binds to the same sorted
			// items.
			get { return LoginViewModel.languagesList; }
		}

		public ICommand loginCommand { get; set; }
		public ICommand loginCanceled { get; set; }

		private Cursor cursor = Cursors.Arrow;
		public Cursor Cursor
		{
			get { return cursor; }
			set
			{
				cursor = value;
				OnPropertyChanged("Cursor");
			}
		}



		/// <summary>
		/// Each new instance starts on English without calling ChangeLanguage, so the thread
		/// culture is left unchanged until the selection changes.
		/// </summary>
		private Components.LanguageComboBoxItem selectedLanguage = LoginViewModel.DEFAULT_LANGUAGE;
		public Components.LanguageComboBoxItem SelectedLanguage
		{
			get
			{
				return selectedLanguage;
			}
			set
			{
				// Null is ignored, and isLanguageChanged is left as it was.
				if (value == null)
				{
					return;
				}

				if (!this.selectedLanguage.Equals(value))
				{
					selectedLanguage = value;
					ChangeLanguage(selectedLanguage.ItemLanguage.code);

					// Suppresses the event on the first change and on changes made through
					// setLanguage. Later assignments that pick a different item raise it.
					if (isLanguageChanged)
					{
						OnLanguageChanged(this, new OnChangeLanguageEventArgs(selectedLanguage.ItemLanguage.code));
					}

				}
				isLanguageChanged = true;
			}


		}

		#endregion Properties

		#region Public methods

		#region events

		public event EventHandler LoginFailed;
		protected virtual void OnLoginFailed(object sender, EventArgs args)
		{
			EventHandler handle = LoginFailed;
			if (handle != null)
				handle(this, args);
		}

		public event EventHandler LoginCanceled;
		protected virtual void OnLoginCanceled(object sender, EventArgs args)
		{
			EventHandler handle = LoginCanceled;
			if (handle != null)
				handle(this, args);
		}
		public event EventHandler LanguageChanged;
		protected virtual void OnLanguageChanged(object sender, OnChangeLanguageEventArgs args)
		{
			EventHandler handle = LanguageChanged;
			if (handle != null)
				handle(this, args);
		}

		#endregion

		public void setLanguage(string code)
		{
			isLanguageChanged = false;
			// An unknown or null code falls back to DEFAULT_LANGUAGE. If English is already
			// selected, the culture and the event are both left untouched.
			Components.LanguageComboBoxItem language = languagesList.FirstOrDefault(l => l.ItemLanguage.code == code);

			if (language != null)
			{
				SelectedLanguage = language;
			}
			else
			{
				SelectedLanguage = DEFAULT_LANGUAGE;
			}

		}

		private void ChangeLanguage(string languageCode)
		{
			// Affects only the calling thread's culture and UI culture.
			var culture = new CultureInfo(languageCode);
			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;
		}

		public void showInvalidCredentialsError()
		{
			this.ShowError = true;
			this.ErrorMessage = Localization.Strings.login_invalid_credentials;
		}

		/// <summary>
		/// Sets the final credentials to server
		/// </summary>
		private void Login()
		{

			Cursor = Cursors.Wait;
			ShowError = false;
			// Runs the login call on a worker task, so ShowError and ErrorMessage are set, and
			// PropertyChanged raised, from that worker thread.
			var loginTask = Task.Factory.StartNew(() =>
					{
						try
						{
							tachoshareManager.Login(wfAccount, wfUser, wfPassword, RememberMe);
							// Cleared only after a successful login. On failure the password stays
							// so the user can retry.
							wfPassword = "";
							return true;
						}
						catch (System.ServiceModel.FaultException<TachoShareLibrary.AgentFault> ex)
						{
							ShowError = true;
							// The agent fault carries the underlying exception. Credential errors,
							// network or server-response errors and anything else each map to
							// their own message.
							Exception cause = ex.Detail.GetCause();
							if (cause is InvalidUserCredentialsException)
							{
								ErrorMessage = Localization.Strings.login_invalid_credentials;
							}
							else if (isServerUnavailable(cause))
							{
								ErrorMessage = Localization.Strings.login_service_is_unavailable;
							}
							else
							{
								ErrorMessage = Localization.Strings.login_unexpected_error;
							}
							return false;
						}
						catch (System.ServiceModel.CommunicationException)
						{
							// The agent's own endpoint could not be reached.
							ShowError = true;
							ErrorMessage = Localization.Strings.login_service_is_unavailable;
							return false;
						}
					});
			// Exceptions other than the two caught above fault the task, and reading result.Result
			// then rethrows them wrapped in an AggregateException.
			loginTask.ContinueWith(result =>
					{
						if (result.Result)
							OnNavigationChanged(this, new EventArgs());
						else
							OnLoginFailed(this, new EventArgs());

						// Restores the arrow cursor after success or a handled failure, undoing
						// the wait cursor set at the start of Login.
						Cursor = Cursors.Arrow;
					}
			, TaskScheduler.FromCurrentSynchronizationContext());
		}


		private static bool isServerUnavailable(Exception cause)
		{
			// For example, a SocketException from a refused connection yields the "service is
			// unavailable" message rather than "unexpected error".
			return (cause is System.Net.WebException) || (cause is System.Net.Sockets.SocketException) || (cause is ServerResponseException);
		}


		#endregion Public methods
	}
}
