/*
 * Provides WPF binding helpers: a Freezable that carries one bindable value, and an
 * ObservableCollection that also reports property changes of the items it holds. The collection
 * hooks each item's PropertyChanged as the item arrives through a collection-change notification
 * and unhooks it as it leaves. It then re-raises each item change through ItemPropertyChanged,
 * with the item and the property name. Clearing is handled separately because a reset notification
 * carries no old items.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace NavisworksPlugin.Components {
    /// <summary>
    /// Deriving from Freezable lets an instance placed in resources pick up an inheritance context,
    /// so a binding on Data can resolve where the consumer cannot bind directly.
    /// </summary>
    public class BindingProxy : Freezable {
        protected override Freezable CreateInstanceCore() {
            return new BindingProxy();
        }

        public object Data {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
            "Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
    }

    public class ItemPropertyChangedEventArgs {
        private object _item;
        private string _propertyName;

        public object Item {
            get { return _item; }
        }

        public string PropertyName {
            get { return _propertyName; }
        }

        public ItemPropertyChangedEventArgs(object item, string propertyName) {
            this._item = item;
            this._propertyName = propertyName;
        }
    }

    public class ObservableItemCollection<T> : System.Collections.ObjectModel.ObservableCollection<T> where T : System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Raised with the collection as sender and the changed item in the event args; nothing
        /// happens when no handler is attached.
        /// </summary>
        public ItemPropertyChangedEventHandler ItemPropertyChanged;
        public EventHandler CollectionCleared;

        /// <summary>
        /// Items go through Add one at a time so each passes OnCollectionChanged and gets its
        /// handler. A null list throws on enumeration, and an item listed twice is subscribed
        /// twice, so its changes are reported twice.
        /// </summary>
        public ObservableItemCollection(List<T> list) {
            foreach (T item in list) {
                Add(item);
            }
        }

        protected override void OnCollectionChanged(
            System.Collections.Specialized.NotifyCollectionChangedEventArgs args) {

            base.OnCollectionChanged(args);

            // Add propertychanged event to items
            if (args.NewItems != null) {
                foreach (object newItem in args.NewItems) {
                    ((System.ComponentModel.INotifyPropertyChanged)newItem).PropertyChanged +=
                        OnItemPropertyChanged;
                }
            }

            // Remove property changed event from items
            if (args.OldItems != null) {
                foreach (object oldItem in args.OldItems) {
                    ((System.ComponentModel.INotifyPropertyChanged)oldItem).PropertyChanged -=
                        OnItemPropertyChanged;
                }
            }
        }

        private void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args) {
            if (ItemPropertyChanged != null) {
                ItemPropertyChanged(
                    this, new ItemPropertyChangedEventArgs(sender, args.PropertyName));
            }
        }

        /// <summary>
        /// Handlers are removed here because the reset raised by base.ClearItems carries no
        /// OldItems, so OnCollectionChanged cannot unhook them. CollectionCleared fires while the
        /// items are still in the collection.
        /// </summary>
        protected override void ClearItems() {
            foreach (T item in Items) {
                item.PropertyChanged -= OnItemPropertyChanged;
            }
            if (CollectionCleared != null) {
                CollectionCleared(this, EventArgs.Empty);
            }

            base.ClearItems();
        }
    }
}
