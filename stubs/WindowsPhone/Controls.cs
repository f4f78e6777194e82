// Stand-in for the phone's System.Windows.Controls and Shapes: property bags with the events the app hooks.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace System.Windows.Controls
{
    public class UIElementCollection : Collection<UIElement> { }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
    }

    public class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; } = new UIElementCollection();
        public object Background { get; set; }
        internal override IEnumerable<FrameworkElement> LogicalChildren { get { return Children.OfType<FrameworkElement>(); } }
    }

    public class Grid : Panel { }
    public class StackPanel : Panel { }

    public class ContentControl : Control
    {
        public object Content { get; set; }
        internal override IEnumerable<FrameworkElement> LogicalChildren { get { return Content is FrameworkElement ? new[] { (FrameworkElement)Content } : Enumerable.Empty<FrameworkElement>(); } }
    }

    public class UserControl : ContentControl { }

    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }
        internal override IEnumerable<FrameworkElement> LogicalChildren { get { return Child is FrameworkElement ? new[] { (FrameworkElement)Child } : Enumerable.Empty<FrameworkElement>(); } }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        internal override string Describe() { return "\"" + Text + "\""; }
    }

    public class Image : FrameworkElement
    {
        public object Source { get; set; }
        internal override string Describe() { return "image=" + (Source is string ? Source : Source != null ? "(bitmap)" : "none") + " " + base.Describe(); }
    }
    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
        public double Value { get; set; }
    }

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue) { OldValue = oldValue; NewValue = newValue; }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }

    public class Slider : Control
    {
        double value;
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 10;
        public event EventHandler<RoutedPropertyChangedEventArgs<double>> ValueChanged;
        internal override string Describe() { return "value=" + Value.ToString("0.##") + " max=" + Maximum.ToString("0.##"); }
        public double Value
        {
            get { return value; }
            // This stub does not coerce Value into Minimum..Maximum. The platform Slider keeps it
            // in range, so here ValueChanged can report a value past Maximum.
            set
            {
                double old = this.value;
                this.value = value;
                if (old != value && ValueChanged != null) ValueChanged(this, new RoutedPropertyChangedEventArgs<double>(old, value));
            }
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems) { RemovedItems = removedItems; AddedItems = addedItems; }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>Builds an item's template once per item and keeps it, so a tapped item stays the same element.</summary>
    public class ItemsControl : Control
    {
        readonly ConditionalWeakTable<object, FrameworkElement> containers = new ConditionalWeakTable<object, FrameworkElement>();
        public IEnumerable ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }

        internal List<object> ItemList { get { return ItemsSource == null ? new List<object>() : ItemsSource.Cast<object>().ToList(); } }

        internal FrameworkElement Container(int i)
        {
            object item = ItemList[i];
            FrameworkElement c;
            if (!containers.TryGetValue(item, out c) && ItemTemplate != null)
            {
                c = ItemTemplate.Build(item, this);
                containers.Add(item, c);
            }
            if (c != null) c.UpdateBindings();
            return c;
        }
    }

    public class ListBox : ItemsControl
    {
        int selectedIndex = -1;
        public event SelectionChangedEventHandler SelectionChanged;
        public object SelectedItem { get { var l = ItemList; return selectedIndex >= 0 && selectedIndex < l.Count ? l[selectedIndex] : null; } }
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value == selectedIndex) return;
                object old = SelectedItem;
                selectedIndex = value;
                if (SelectionChanged != null)
                    SelectionChanged(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, SelectedItem == null ? new object[0] : new[] { SelectedItem }));
            }
        }
    }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement { }
}
