using System;

namespace TachoShareAgentManager.ViewModel
{
    /// <summary>
    /// Carries the culture code of the language the user picked, for example "es-ES".
    /// </summary>
    public class OnChangeLanguageEventArgs : EventArgs
    {
        public string LanguageCode { get; }

        public OnChangeLanguageEventArgs(string code)
        {
            LanguageCode = code;
        }
    }
}
