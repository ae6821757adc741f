/*
 * Shows an icon by finding a DataTemplate in this control's Resources whose key, as a string,
 * equals IconName. Each time IconName is set, that template is assigned to the ContentControl
 * named "icon".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using System;
using System.Linq;

namespace EvroBex.UI.Controls
{
    public partial class IconView : UserControl
    {
        private string iconName;

        public static readonly DirectProperty<IconView, string> IconNameProperty =
            AvaloniaProperty.RegisterDirect<IconView, string>(
                "IconName",
                o => o.IconName,
                (s, v) => s.IconName = v);

        public IconView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public string IconName
        {
            get { return iconName; }
            set
            {
                SetAndRaise(IconNameProperty, ref iconName, value);
                // Needs the XAML already loaded so that "icon" exists.
                this.FindControl<ContentControl>("icon").ContentTemplate = IconTemplate;
            }
        }

        public DataTemplate IconTemplate
        {
            get
            {
                try
                {
                    // With no match, the default pair's Value is null. A resource that is not a
                    // DataTemplate also gives null through the as cast.
                    var item = Resources.FirstOrDefault(p => p.Key?.ToString() == IconName);
                    return item.Value as DataTemplate;
                }
                catch (Exception)
                {
                    // Any lookup failure gives null, which leaves the icon empty.
                    return null;
                }
            }
        }
    }
}
