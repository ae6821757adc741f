/*
 * Shows a breadcrumb trail from the Items direct property and exposes two read-only derived
 * properties computed from it: ClickableItems (every item but the last) and LastItem. Setting
 * Items records the old and new derived values, stores the new sequence and raises change
 * notifications for all three properties, so bindings to the derived ones refresh too.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace EvroBex.UI.Controls
{
    public class Breadcrumbs : UserControl
    {
        private IEnumerable<Breadcrumb> items;

        public static readonly DirectProperty<Breadcrumbs, IEnumerable<Breadcrumb>> ItemsProperty =
            AvaloniaProperty.RegisterDirect<Breadcrumbs, IEnumerable<Breadcrumb>>(
                "Items",
                o => o.Items,
                (o, v) => o.Items = v);

        private static readonly DirectProperty<Breadcrumbs, IEnumerable<Breadcrumb>> ClickableItemsProperty =
            AvaloniaProperty.RegisterDirect<Breadcrumbs, IEnumerable<Breadcrumb>>("ClickableItems", o => o.ClickableItems);

        private static readonly DirectProperty<Breadcrumbs, Breadcrumb> LastItemProperty =
            AvaloniaProperty.RegisterDirect<Breadcrumbs, Breadcrumb>("LastItem", o => o.LastItem);

        /// <summary>
        /// Copies the sequence to a list so the index filter can compare against its count. Null
        /// input gives null. For A, B, C it yields A, B; a single item yields an empty sequence.
        /// </summary>
        private static IEnumerable<Breadcrumb> GetClickable(IEnumerable<Breadcrumb> breadcrumbs)
        {
            var list = breadcrumbs?.ToList();
            return list?.Where((_, i) => i != list.Count() - 1);
        }

        public Breadcrumbs()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public IEnumerable<Breadcrumb> Items
        {
            get { return items; }
            set
            {
                // Old derived values must be read before SetAndRaise replaces the field, or the
                // notifications would carry the new values as both old and new.
                var clickableBefore = GetClickable(items);
                var clickableAfter = GetClickable(value);
                var lastBefore = items?.LastOrDefault();
                var lastAfter = value?.LastOrDefault();

                SetAndRaise(ItemsProperty, ref items, value);
                // The derived properties have no setter, so their change notifications are raised
                // by hand here.
                RaisePropertyChanged(ClickableItemsProperty, clickableBefore, clickableAfter);
                RaisePropertyChanged(LastItemProperty, lastBefore, lastAfter);
            }
        }

        public IEnumerable<Breadcrumb> ClickableItems
        {
            get { return GetClickable(Items); }
        }

        public Breadcrumb LastItem
        {
            get { return Items?.LastOrDefault(); }
        }
    }
}
