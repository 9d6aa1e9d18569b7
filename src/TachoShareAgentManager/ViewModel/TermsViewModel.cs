/*
 * View model for the terms window. It holds the terms text loaded from rich-text resources at
 * construction and on Refresh, and exposes a close command that raises TermsClose for the host.
 * Icon is a bindable image with change notice, and nothing here assigns it.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using TachoShareAgentManager.Resources;

namespace TachoShareAgentManager.ViewModel
{
    public class TermsViewModel : ViewModelBase
    {
        private string termsAndConditions;
        private ImageSource _icon = null;

        public ICommand CloseTermsCommand { get; set; }
        public TermsViewModel()
        {
            TermsAndConditions = RichTextResources.TermsAndConditions;
            // The command ignores its parameter and has no can-execute function, so it is always
            // enabled.
            CloseTermsCommand = new CommandBase(param => this.OnTermsClose(this, new EventArgs()));
        }

        /// <summary>
        /// Reloads the text from resources, for example after a language change; the setter raises
        /// the change notice, so bound views show the new text.
        /// </summary>
        public void Refresh()
        {
            TermsAndConditions = RichTextResources.TermsAndConditions;
        }
        public string TermsAndConditions
        {
            get { return this.termsAndConditions; }
            // The setter raises a change notice on every assignment, so Refresh updates bound
            // views even if the text is unchanged.
            set { this.termsAndConditions = value; OnPropertyChanged("TermsAndConditions"); }
        }

        public event EventHandler TermsClose;

        /// <summary>
        /// With no subscribers, closing does nothing. With subscribers, they receive this view
        /// model as sender, whatever sender is passed in.
        /// </summary>
        protected virtual void OnTermsClose(object sender, EventArgs args)
        {
            if (TermsClose != null)
            {
                TermsClose(this, args);
            }
        }

        public ImageSource Icon
        {
            get
            {
                return _icon;
            }

            set
            {
                // The change notice lets bound image elements pick up a newly assigned icon.
                _icon = value;
                OnPropertyChanged("Icon");
            }
        }
    }
}
