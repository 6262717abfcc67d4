using MellaLor.Logging;
using MellaLor.Model;
using MellaLor.ViewModel;
using Microsoft.Office.Interop.Visio;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MellaLor.UI
{
    /// <summary>
    /// Interaction logic for UserControlProductTree.xaml
    /// </summary>
    public partial class UserControlProductTree : UserControl
    {
        /// <summary>
        /// Raised with the product itself, or with the first product when a master node is
        /// selected.
        /// </summary>
        public event EventHandler<nicProduct> ProductSelected;
        
        // Drag state
        private Point? _dragStartPoint;
        private bool _isDragging = false;
        private Master _pendingDragMaster; // the master a drag hands to the drawing


        public UserControlProductTree()
        {
            InitializeComponent();
            comboBoxViewMode.SelectedIndex = 1;
        }

        #region Tree view events
        /// <summary>
        /// Makes the selected node's product (or a master's first product) the page's selected
        /// product and the master a drag will carry.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            // The node's Tag is a product or a master; either gives the master to drag.
            if (e.OriginalSource is TreeViewItem treeViewItem)
            {
                if (treeViewItem.DataContext is TreeViewItemVm itemVm)
                {
                    if (itemVm.Tag != null)
                    {
                        ApplicationVm appVm = this.DataContext as ApplicationVm;
                        if (appVm != null && appVm.ActiveDocumentVm != null && appVm.ActiveDocumentVm.ActivePageVm != null)
                        {
                            // A product node
                            if (itemVm.Tag is nicProduct product)
                            {
                                appVm.ActiveDocumentVm.ActivePageVm.SelectednicProduct = product;
                                // Keep its master for a drag
                                _pendingDragMaster = appVm.ActiveDocumentVm.SelectMasterByProduct(appVm.ActiveDocumentVm.ActivePageVm.SelectednicProduct);
                                // Tell the other views
                                this.ProductSelected?.Invoke(this, product);
                            }
                            // A master node
                            else if (itemVm.Tag is nicMaster master)
                            {
                                // Selecting a master stands for its first product; First throws if
                                // the master has no products.
                                appVm.ActiveDocumentVm.ActivePageVm.SelectednicProduct = master.Products.First();
                                // Keep the master of its first product for a drag
                                _pendingDragMaster = appVm.ActiveDocumentVm.SelectMasterByProduct(appVm.ActiveDocumentVm.ActivePageVm.SelectednicProduct);
                                // Tell the other views about the first product
                                this.ProductSelected?.Invoke(this, master.Products.First());
                            }
                            else
                            {
                                // Any node that yields no master clears the pending master, so a
                                // later drag never carries a master from an earlier selection.
                                _pendingDragMaster = null;
                            }

                        }
                        else
                        {
                            _pendingDragMaster = null;
                        }

                        // Marking the event handled stops Selected from bubbling to parent
                        // TreeViewItems, which would otherwise rerun this handler with their own
                        // DataContext.
                        e.Handled = true;
                    }
                    else
                    {
                        _pendingDragMaster = null;
                    }
                }
                else
                {
                    _pendingDragMaster = null;
                }
            }
        }

        /// <summary>
        /// Double-click on the tree
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion
        #region Drag events

        /// <summary>
        /// Drags the pending master from the tree onto the drawing window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewProducts_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed &&
                _dragStartPoint.HasValue &&
                _pendingDragMaster != null)
            {
                // Distance moved since the button went down
                Point currentPoint = e.GetPosition(this.treeViewProducts);
                Vector diff = _dragStartPoint.Value - currentPoint;

                // A drag starts only once the pointer moves past the system drag threshold on
                // either axis, so ordinary clicks and small jitters still select items.
                if (!_isDragging &&
                    (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                     Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
                {
                    // Set before DoDragDrop because that call runs a nested loop and returns only
                    // when the drop ends, and MouseMove can fire again meanwhile.
                    _isDragging = true;

                    try
                    {
                        // Start the drag with the pending master
                        DragDrop.DoDragDrop(this, _pendingDragMaster, DragDropEffects.Copy);
                    }
                    catch (Exception err)
                    {
                        // A failed drag is logged, so it cannot end the host process
                        Flogger.WriteError(Flogger.GetFlogDetail("treeViewProducts", err));
                    }
                    finally
                    {
                        // Reset the drag state whether or not the drop worked
                        _isDragging = false;
                        // Clearing the start point means another drag needs a fresh button press,
                        // even if the button is still held.
                        _dragStartPoint = null;
                    }
                }
            }
        }

        /// <summary>
        /// Records where the button went down and prepares the master of the current product, so a
        /// following move can drag it onto the drawing window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewProducts_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The start point that MouseMove measures the drag threshold from
            _dragStartPoint = e.GetPosition(this.treeViewProducts);
            // No drag is running yet
            _isDragging = false;
            // Prepare the master a drag would carry
            _pendingDragMaster = null;
            if (this.DataContext != null)
            {
                ApplicationVm appVm = this.DataContext as ApplicationVm;
                if (appVm != null && appVm.ActiveDocumentVm != null && appVm.ActiveDocumentVm.ActivePageVm != null)
                {
                    // Preview down fires before the clicked item is selected, so this takes the
                    // master from the page's current product; the Selected handler then replaces
                    // it with the clicked node's master.
                    _pendingDragMaster = appVm.ActiveDocumentVm.SelectMasterByProduct(appVm.ActiveDocumentVm.ActivePageVm.SelectednicProduct);
                }
            }
        }
        #endregion


        #region Context menu: open the web page
        private void MenuItemUrl_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = treeViewProducts.SelectedItem;
            if (selectedItem == null)
                return;

            // Open the product's page
            var tag = ((TreeViewItemVm)selectedItem).Tag;

            if(tag is nicProduct product)
            {
                // The shell opens the URL with its default handler; the menu acts on the selected
                // item, not on the node that was right-clicked.
                Process.Start(new ProcessStartInfo() { FileName = product?.Master.Url, UseShellExecute = true });
            }
            else
            {
                if (tag is nicMaster master)
                {
                    Process.Start(new ProcessStartInfo() { FileName = master.Url, UseShellExecute = true });
                }
            }

        }
        #endregion

    }
}
