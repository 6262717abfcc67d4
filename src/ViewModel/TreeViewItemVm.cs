/*
 * Bindable tree node with a header, an arbitrary tag object, expand and select flags, and a child
 * collection for nesting. Each setter raises PropertyChanged, even when the value is unchanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MellaLor.ViewModel
{
    public class TreeViewItemVm : INotifyPropertyChanged
    {        
        private string _header;
        public string Header
        {
            get => _header;
            set
            {
                _header = value;
                OnPropertyChanged(nameof(Header));
            }
        }

        private object _tag;
        public object Tag
        {
            get => _tag;
            set
            {
                _tag = value;
                OnPropertyChanged(nameof(Tag));
            }
        }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// Starts as an empty collection from the constructor, so children can be added without a
        /// null check unless a caller replaces it.
        /// </summary>
        public ObservableCollection<TreeViewItemVm> Children { get; set; }

        public TreeViewItemVm()
        {
            Children = new ObservableCollection<TreeViewItemVm>();
        }

        /// <summary>
        /// Chains to the parameterless constructor so Children exists before Header and Tag are
        /// set.
        /// </summary>
        public TreeViewItemVm(string header, object tag = null) : this()
        {
            Header = header;
            Tag = tag;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when none is passed. The setters here pass
        /// it explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
