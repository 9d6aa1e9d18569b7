/*
 * A RichTextBox that shows RTF text supplied through the bindable TextSource property. Each time
 * TextSource changes, the static callback replaces the whole document with the parsed RTF, then
 * applies one font family and one weight to all of it. Hyperlink navigation requests raised inside
 * the document bubble up to a handler registered in the constructor, which opens the link's
 * address through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TachoShareAgentManager.View
{
    class ExtendedRichText : RichTextBox
    {
        /// <summary>
        /// Changing this value runs OnSourceLoaded, so assigning a new RTF string reloads the
        /// document. Assigning an equal value raises no change callback, so nothing is reloaded.
        /// </summary>
        public static DependencyProperty SourceProperty = DependencyProperty.Register("TextSource", typeof(string), typeof(ExtendedRichText), new PropertyMetadata(new PropertyChangedCallback(OnSourceLoaded)));
        public static readonly DependencyProperty CustomFontWeightProperty = DependencyProperty.Register("CustomFontWeight", typeof(string), typeof(ExtendedRichText));

        public ExtendedRichText()
        {
            // Registered on the control itself, so RequestNavigate events bubbling up from any
            // Hyperlink in the loaded document are caught here.
            AddHandler(Hyperlink.RequestNavigateEvent, new RoutedEventHandler(OnHyperlinkClick));
        }

        public string TextSource
        {
            get
            {
                return (string) this.GetValue(SourceProperty);
            }
            set
            {
                this.SetValue(SourceProperty, value);
            }
        }

        public string CustomFontWeight
        {
            get
            {
                return (string)this.GetValue(CustomFontWeightProperty);
            }
            set
            {
                this.SetValue(CustomFontWeightProperty, value);
            }
        }

        private void OnHyperlinkClick(Object sender, RoutedEventArgs eventArgs)
        {
            if (eventArgs.Source != null) {
                Process.Start(((Hyperlink)eventArgs.Source).NavigateUri.ToString());
                // Marking the event handled stops it from bubbling further up the element tree
                // once the link has been opened.
                eventArgs.Handled = true;
			}
        }

        private static void OnSourceLoaded(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
        {
            if (dependencyObject == null) return;
            var instance = (ExtendedRichText)dependencyObject;
            // The range spans the entire document, so Load replaces all existing content rather
            // than inserting at the caret.
            var textRange = new TextRange(instance.Document.ContentStart, instance.Document.ContentEnd);
            // The string is converted to bytes with the system default code page before it is
            // parsed as RTF.
            textRange.Load(new MemoryStream(Encoding.Default.GetBytes(instance.TextSource)), DataFormats.Rtf);
            textRange.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(new Uri("pack://application:,,,/Resources/"), @"./#Montserrat"));
            // CustomFontWeight is applied as the font weight of the whole text.
            textRange.ApplyPropertyValue(TextElement.FontWeightProperty, instance.CustomFontWeight);
        }
    }
}
