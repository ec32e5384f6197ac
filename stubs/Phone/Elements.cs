// Stand-in for Silverlight's element model (System.Windows, System.Windows.Controls, System.Windows.Input):
// plain objects that hold their properties and raise their events; nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public class DependencyProperty
    {
        internal readonly string Name;
        internal DependencyProperty(string name) { Name = name; }
    }

    public class DependencyObject
    {
        public Dispatcher Dispatcher { get { return Dispatcher.UI; } }

        public void ClearValue(DependencyProperty dp)
        {
            // Sets the CLR property of the same name to its type's default (0, false or null), not
            // to the property's registered default as Silverlight does. So a cleared `Opacity`
            // becomes 0 and a cleared `IsEnabled` becomes false. A name with no such property
            // makes `GetProperty` return null and the next line throw `NullReferenceException`.
            var p = GetType().GetProperty(dp.Name);
            p.SetValue(this, p.PropertyType.IsValueType ? Activator.CreateInstance(p.PropertyType) : null);
        }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public class RoutedEventArgs : EventArgs { }
    public class ExceptionRoutedEventArgs : RoutedEventArgs { }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);
    /// <summary>
    /// Carries no data in this stub; Silverlight's `RoutedPropertyChangedEventArgs` gives
    /// `OldValue` and `NewValue`.
    /// </summary>
    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs { }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        private double _opacity = 1;
        public double Opacity { get { return _opacity; } set { _opacity = value; } }
        public event EventHandler<GestureEventArgs> Tap;
        public event RoutedEventHandler LostFocus;

        internal void RaiseTap(GestureEventArgs e) { if (Tap != null) Tap(this, e); }
        internal void RaiseLostFocus() { if (LostFocus != null) LostFocus(this, new RoutedEventArgs()); }
    }

    public class FrameworkElement : UIElement
    {
        private object _dataContext;
        internal Dictionary<string, object> NameScope;
        internal List<KeyValuePair<Reflection.PropertyInfo, string>> Bindings;
        private INotifyPropertyChanged _watched;

        public string Name { get; set; }
        public FrameworkElement Parent { get; internal set; }
        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;

        public object DataContext
        {
            get { return _dataContext ?? (Parent == null ? null : Parent.DataContext); }
            set { _dataContext = value; ApplyBindings(); }
        }

        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent)
            {
                object found;
                if (e.NameScope != null) return e.NameScope.TryGetValue(name, out found) ? found : null;
            }
            return null;
        }

        /// <summary>Direct children, for walking the tree.</summary>
        internal virtual IEnumerable<object> LogicalChildren { get { yield break; } }

        internal void RaiseLoaded() { if (Loaded != null) Loaded(this, new RoutedEventArgs()); }
        internal void RaiseUnloaded() { if (Unloaded != null) Unloaded(this, new RoutedEventArgs()); }

        /// <summary>Sets each {Binding Path} target from the data context and follows its changes.</summary>
        internal void ApplyBindings()
        {
            if (Bindings != null)
            {
                var source = DataContext;
                if (_watched != null) _watched.PropertyChanged -= Source_PropertyChanged;
                _watched = source as INotifyPropertyChanged;
                if (_watched != null) _watched.PropertyChanged += Source_PropertyChanged;
                foreach (var b in Bindings)
                {
                    var p = source == null ? null : source.GetType().GetProperty(b.Value);
                    var v = p == null ? null : p.GetValue(source);
                    b.Key.SetValue(this, b.Key.PropertyType == typeof(string) && v != null ? v.ToString() : v);
                }
            }
            foreach (var c in LogicalChildren.OfType<FrameworkElement>())
                if (c._dataContext == null) c.ApplyBindings();
        }

        private void Source_PropertyChanged(object sender, PropertyChangedEventArgs e) { ApplyBindings(); }
    }

    public class DataTemplate
    {
        internal Xml.Linq.XElement Xaml;
        internal object Owner;

        /// <summary>One element tree per item, with the item as its DataContext.</summary>
        public FrameworkElement LoadContent(object item)
        {
            var scope = new Dictionary<string, object>();
            var e = (FrameworkElement)Markup.XamlLoader.Create(Xaml, Owner, scope);
            e.NameScope = scope;
            e.DataContext = item;
            return e;
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }
    public class MouseEventArgs : RoutedEventArgs { }
    public class MouseButtonEventArgs : MouseEventArgs { public bool Handled { get; set; } }
    public class ManipulationDeltaEventArgs : RoutedEventArgs { public bool Handled { get; set; } }

    public enum InputScopeNameValue { Default, Text, Number, FileName }
    public class InputScopeName { public InputScopeNameValue NameValue { get; set; } }
    public class InputScope
    {
        private readonly List<InputScopeName> _names = new List<InputScopeName>();
        public IList Names { get { return _names; } }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        private bool _enabled = true;
        public bool IsEnabled { get { return _enabled; } set { _enabled = value; } }
        public object Foreground { get; set; }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
        internal override IEnumerable<object> LogicalChildren { get { if (Content != null) yield return Content; } }
    }

    public class UserControl : ContentControl { }
    public class Page : UserControl { }
    public class ScrollViewer : ContentControl { }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;
        internal void RaiseClick() { if (Click != null) Click(this, new RoutedEventArgs()); }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public object Foreground { get; set; }
    }

    public class TextBox : Control
    {
        private string _text = string.Empty;
        public string Text { get { return _text; } set { _text = value ?? string.Empty; } }
        public InputScope InputScope { get; set; }
    }

    public class Image : FrameworkElement
    {
        public System.Windows.Media.ImageSource Source { get; set; }
    }

    public class Panel : FrameworkElement
    {
        private readonly List<UIElement> _children = new List<UIElement>();
        public IList<UIElement> Children { get { return _children; } }
        internal override IEnumerable<object> LogicalChildren { get { return _children; } }
    }
    public class Grid : Panel { }
    public class StackPanel : Panel { }
    public class Canvas : Panel { }

    public class ItemCollection : Collections.ObjectModel.Collection<object> { }

    public class ItemsControl : Control
    {
        private IEnumerable _itemsSource;
        private readonly ItemCollection _items = new ItemCollection();
        internal readonly List<FrameworkElement> Containers = new List<FrameworkElement>();
        public ItemCollection Items { get { return _items; } }
        public DataTemplate ItemTemplate { get; set; }

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                // `Items` is a copy taken at this moment, so later adds or removes on an
                // `ObservableCollection` source are not followed. Silverlight updates the list on
                // `INotifyCollectionChanged`.
                _itemsSource = value;
                _items.Clear();
                Containers.Clear();
                if (value != null)
                    foreach (var item in value) _items.Add(item);
                foreach (var item in _items)
                {
                    var c = ItemTemplate != null ? ItemTemplate.LoadContent(item) : new TextBlock { Text = item.ToString(), DataContext = item };
                    c.Parent = this;
                    Containers.Add(c);
                }
                OnItemsChanged();
            }
        }

        internal virtual void OnItemsChanged() { }
        internal override IEnumerable<object> LogicalChildren { get { return Containers; } }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
    /// <summary>
    /// Carries no data in this stub; Silverlight's `SelectionChangedEventArgs` gives `AddedItems`
    /// and `RemovedItems`.
    /// </summary>
    public class SelectionChangedEventArgs : RoutedEventArgs { }

    public class ListBox : ItemsControl
    {
        private object _selected;
        public event SelectionChangedEventHandler SelectionChanged;

        public object SelectedItem
        {
            get { return _selected; }
            set
            {
                if (Equals(_selected, value)) return;
                _selected = value;
                if (SelectionChanged != null) SelectionChanged(this, new SelectionChangedEventArgs());
            }
        }

        public int SelectedIndex
        {
            get { return _selected == null ? -1 : Items.IndexOf(_selected); }
            set { SelectedItem = value < 0 || value >= Items.Count ? null : Items[value]; }
        }

        internal override void OnItemsChanged()
        {
            if (_selected != null && !Items.Contains(_selected)) SelectedItem = null;
        }
    }

    namespace Primitives
    {
        public class RangeBase : Control
        {
            private double _value;
            public double Minimum { get; set; }
            /// <summary>
            /// Both bounds start at 0 here, so any `Value` set before `Maximum` is raised is
            /// clamped to 0. Changing `Minimum` or `Maximum` later does not re-clamp `Value`.
            /// Silverlight's `RangeBase` starts with `Maximum` 1, `Slider` starts with 10, and both
            /// coerce `Value` when a bound changes.
            /// </summary>
            public double Maximum { get; set; }
            public event RoutedPropertyChangedEventHandler<double> ValueChanged;

            public double Value
            {
                get { return _value; }
                set
                {
                    var v = Math.Max(Minimum, Math.Min(Maximum, value));
                    if (v == _value) return;
                    _value = v;
                    if (ValueChanged != null) ValueChanged(this, new RoutedPropertyChangedEventArgs<double>());
                }
            }
        }
    }

    public class Slider : Primitives.RangeBase { }
}
