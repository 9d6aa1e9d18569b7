#region Usings


using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;


#endregion Usings


namespace TachoShareAgentManager.ViewModel
{
	/// <summary>
	/// Base for view models: property change notification, navigation and hide events, and the
	/// dispose pattern.
	/// </summary>
	public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
	{
		#region Members


		#endregion Members

		#region Constructors

		protected ViewModelBase()
		{
			// With this on, VerifyPropertyName throws for a name the object does not expose.
			this.ThrowOnInvalidPropertyName = true;
			this.HideCommand = new CommandBase(param => this.OnHideView(this, new EventArgs()));
		}

		/// <summary>
		/// Runs only if Dispose was never called, since Dispose suppresses finalization.
		/// </summary>
		~ViewModelBase()
		{
			Dispose(false);
		}

		#endregion Constructors

		#region Properties

		#region Commands
		public ICommand HideCommand { get; set; }
		#endregion Commands

		#region Warnings
		protected virtual bool ThrowOnInvalidPropertyName { get; private set; }
		#endregion Warnings

		#endregion Properties

		#region Public Methods

		#region Events Handlers

		public event EventHandler NavigationChanged;
		protected virtual void OnNavigationChanged(object sender, EventArgs args)
		{
			// The handler is copied first so an unsubscribe between the check and the call cannot
			// leave it null.
			EventHandler handle = this.NavigationChanged;
			if (handle != null)
				handle(this, args);
		}
		public event EventHandler HideView;
		protected virtual void OnHideView(object sender, EventArgs args)
		{
			EventHandler handle = this.HideView;
			if (handle != null)
				handle(this, args);
		}

		#endregion Events Handlers

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Notifies any suscribers to this object that a property of this object has changed.
		/// </summary>
		/// <param name="propertyName"> The name of the property that changed. </param>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
				handler(this, e);
			}
		}

		public virtual string DisplayName { get; protected set; }

		#endregion INotifyPropertyChanged Members

		#region Reporting

		protected void ReportException(Exception exc, string method)
		{
			Trace.WriteLine("Error in class " + GetType().Name + " method " + method + " => " + exc.ToString());
		}

		#endregion Reporting

		#region Property Validation

		/// <summary>
		/// Verifies that a given property existis in this object
		/// </summary>
		/// <param name="propertyName"></param>
		[Conditional("DEBUG"), DebuggerStepThrough]
		public void VerifyPropertyName(string propertyName)
		{
			// Compiled into DEBUG builds only; calls vanish elsewhere. TypeDescriptor gives null
			// when no property has this name.
			if (TypeDescriptor.GetProperties(this)[propertyName] == null)
			{
				string msg = "Invalid property name: " + propertyName;
				if (ThrowOnInvalidPropertyName)
				{
					throw new Exception(msg);
				}
			}
		}

		#endregion Property Validation

		#region IDisposable

		/// <summary>
		/// Invoked when this object is being removed from the application
		/// and will be subject to garbage collection.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected bool _disposed;
		/// <summary>
		/// Child classes can override this method to perform
		/// clean-up logic, such as removing event handlers.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls harmless; overrides should clean up once and
			// call this base.
			if (!this._disposed)
			{
				this._disposed = true;
			}
		}

		#endregion IDisposable

		#endregion Public Methods
	}
}
