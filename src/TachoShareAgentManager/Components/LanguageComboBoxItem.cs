/*
 * Builds a combo box entry that shows a language's flag icon beside its display name. Both
 * resource dictionaries are loaded once into static fields and shared by every item. Each
 * constructor merges them into its own Resources so that FindResource can resolve the flag drawing
 * keyed by the language's icon and the two styles.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TachoShareAgent.Model;

namespace TachoShareAgentManager.Components
{
    public class LanguageComboBoxItem : ComboBoxItem
    {
        private static ResourceDictionary flags;
        private static ResourceDictionary resources;
        public Language ItemLanguage { get; }
        
        public LanguageComboBoxItem(Language language)
        {
            // This must run before the merges below, because the static dictionaries stay null
            // until the first item is constructed.
            loadResourceDictionaries();
            HorizontalContentAlignment = HorizontalAlignment.Left;
            VerticalContentAlignment = VerticalAlignment.Center;
            Resources.MergedDictionaries.Add(flags);
            Resources.MergedDictionaries.Add(resources);

            ItemLanguage = language;
            var flagIcon = new Ellipse
            {
                Fill = new ImageBrush
                {
                    ImageSource = (DrawingImage) FindResource(language.icon)
                },
                Style = (Style) FindResource("tttFlagIconEllipse"),
            };
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                CacheMode = new BitmapCache(),
            };
            var label = new TextBlock
            {
                Text = language.displayName,
                Style = (Style) FindResource("tttComboboxText"),
            };
            stackPanel.Children.Add(flagIcon);
            stackPanel.Children.Add(label);
            Content = stackPanel;
        }

        private static void loadResourceDictionaries()
        {
            // Both dictionaries are reloaded if either is null. After the first call both are set,
            // so later items reuse the same instances.
            if (flags == null || resources == null)
            {
                flags = new ResourceDictionary
                {
                    Source = new Uri("\\Resources\\flagIcons.xaml", UriKind.Relative)
                };
                resources = new ResourceDictionary
                {
                    Source = new Uri("\\View\\ResourceDictionary.xaml", UriKind.Relative)
                };
            }
        }
    }
}
