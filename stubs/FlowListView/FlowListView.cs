// Stand-in for DLToolkit's FlowListView: a ListView showing FlowItemsSource in rows of FlowColumnCount
// cells, each cell made from FlowColumnTemplate with its item as BindingContext.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace DLToolkit.Forms.Controls
{
    public class FlowListView : ListView
    {
        public static readonly BindableProperty FlowItemsSourceProperty = BindableProperty.Create(nameof(FlowItemsSource), typeof(IEnumerable), typeof(FlowListView), null,
            propertyChanged: (b, o, n) => ((FlowListView)b).Follow(o as INotifyCollectionChanged, n as INotifyCollectionChanged));
        public static readonly BindableProperty FlowColumnCountProperty = BindableProperty.Create(nameof(FlowColumnCount), typeof(int), typeof(FlowListView), 1,
            propertyChanged: (b, o, n) => ((FlowListView)b).Regroup());
        public static readonly BindableProperty FlowColumnTemplateProperty = BindableProperty.Create(nameof(FlowColumnTemplate), typeof(DataTemplate), typeof(FlowListView), null,
            propertyChanged: (b, o, n) => ((FlowListView)b).Regroup());

        public IEnumerable FlowItemsSource { get => (IEnumerable)GetValue(FlowItemsSourceProperty); set => SetValue(FlowItemsSourceProperty, value); }
        public int FlowColumnCount { get => (int)GetValue(FlowColumnCountProperty); set => SetValue(FlowColumnCountProperty, value); }
        public DataTemplate FlowColumnTemplate { get => (DataTemplate)GetValue(FlowColumnTemplateProperty); set => SetValue(FlowColumnTemplateProperty, value); }

        // Nothing to register: the control lives in this assembly.
        public static void Init() { }

        public FlowListView()
        {
            ItemTemplate = new DataTemplate(() => new RowCell(this));
        }

        void Follow(INotifyCollectionChanged old, INotifyCollectionChanged now)
        {
            if (old != null) old.CollectionChanged -= ItemsChanged;
            if (now != null) now.CollectionChanged += ItemsChanged;
            Regroup();
        }

        void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => Regroup();

        // Rebuilds the rows: each row is a list of up to FlowColumnCount items.
        void Regroup()
        {
            var rows = new List<List<object>>();
            int n = Math.Max(1, FlowColumnCount);
            if (FlowItemsSource != null)
                foreach (var item in FlowItemsSource)
                {
                    if (rows.Count == 0 || rows[rows.Count - 1].Count == n) rows.Add(new List<object>());
                    rows[rows.Count - 1].Add(item);
                }
            ItemsSource = rows;
        }

        class RowCell : ViewCell
        {
            readonly FlowListView list;
            public RowCell(FlowListView list) { this.list = list; }

            protected override void OnBindingContextChanged()
            {
                base.OnBindingContextChanged();
                var grid = new Grid { ColumnSpacing = 0, RowSpacing = 0 };
                int n = Math.Max(1, list.FlowColumnCount);
                for (int i = 0; i < n; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                if (BindingContext is IList row && list.FlowColumnTemplate != null)
                    for (int i = 0; i < row.Count; i++)
                    {
                        var cell = (View)list.FlowColumnTemplate.CreateContent();
                        cell.BindingContext = row[i];
                        grid.Children.Add(cell, i, 0);
                    }
                View = grid;
            }
        }
    }
}
