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
    /// UserControlProductTree.xaml 的交互逻辑
    /// </summary>
    public partial class UserControlProductTree : UserControl
    {
        /// <summary>
        /// Raised with the product itself, or with the first product when a master node is
        /// selected.
        /// </summary>
        public event EventHandler<nicProduct> ProductSelected;
        
        // 拖拽相关字段
        private Point? _dragStartPoint;
        private bool _isDragging = false;
        private Master _pendingDragMaster; // 待拖拽的主模具


        public UserControlProductTree()
        {
            InitializeComponent();
            comboBoxViewMode.SelectedIndex = 1;
        }

        #region 树形视图相关事件和方法
        /// <summary>
        /// 在我调用productTreeVM.SelectTreeItem(productTreeVM.ActiveDocumentVm.ActivePageVm.SelectednicProduct)，来加载树状结构视图的时候加载不同的datacontext对象，数据的选择依据是节点是否有子节点
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            // 记录主视图选中的信息，后不同的datacontext对象，是产品类型，还是master，visio生成时直接获取部件树对象里面选中的内容
            if (e.OriginalSource is TreeViewItem tvi)
            {
                if (tvi.DataContext is TreeViewItemVm tiVm)
                {
                    if (tiVm.Tag != null)
                    {
                        ApplicationVm appVM = this.DataContext as ApplicationVm;
                        if (appVM != null && appVM.ActiveDocumentVm != null && appVM.ActiveDocumentVm.ActivePageVm != null)
                        {
                            // 首先检查 tiVm.Tag 是否为 nicProduct 类型  
                            if (tiVm.Tag is nicProduct product)
                            {
                                appVM.ActiveDocumentVm.ActivePageVm.SelectednicProduct = product;
                                // nicProduct 分支模具选择，暂存待拖拽的模具信息
                                _pendingDragMaster = appVM.ActiveDocumentVm.SelectMasterByProduct(appVM.ActiveDocumentVm.ActivePageVm.SelectednicProduct);
                                // 通知外部控件
                                this.ProductSelected?.Invoke(this, product);
                            }
                            // 否则，检查 tiVm.Tag 是否为 nicMaster 类型  
                            else if (tiVm.Tag is nicMaster master)
                            {
                                // Selecting a master stands for its first product; First throws if
                                // the master has no products.
                                appVM.ActiveDocumentVm.ActivePageVm.SelectednicProduct = master.Products.First();
                                // nicMaster 分支模具选择（使用第一个产品），暂存待拖拽的模具信息
                                _pendingDragMaster = appVM.ActiveDocumentVm.SelectMasterByProduct(appVM.ActiveDocumentVm.ActivePageVm.SelectednicProduct);
                                // 发送第一个产品的通知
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
        /// 树视图双击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion
        #region 拖拽相关事件和方法

        /// <summary>
        /// 处理treeViewProducts的左键移动事件，来使得可以将treeview中的元素拖拽至主视图窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewProducts_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed &&
                _dragStartPoint.HasValue &&
                _pendingDragMaster != null)
            {
                // 计算拖拽起始位置与当前位置的偏移量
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
                        // 启动拖拽操作，将待拖拽的模具信息传递给处理方法  
                        DragDrop.DoDragDrop(this, _pendingDragMaster, DragDropEffects.Copy);
                    }
                    catch (Exception err)
                    {
                        // 捕获并记录拖拽过程中的异常，防止因异常导致不必要的进程退出  
                        Flogger.WriteError(Flogger.GetFlogDetail("treeViewProducts", err));
                    }
                    finally
                    {
                        // 无论拖拽成功还是失败，都需要重置拖拽状态
                        _isDragging = false;
                        // Clearing the start point means another drag needs a fresh button press,
                        // even if the button is still held.
                        _dragStartPoint = null;
                    }
                }
            }
        }

        /// <summary>
        /// 处理treeViewProducts的预览左键按下事件。方法的主要目的是通过获取当前选择产品的主模具信息，为后续的拖拽操作做准备，使得可以将listbox中的产品拖拽至主视图窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewProducts_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 记录鼠标按下时的位置，以便在后续的 MouseMove 事件中判断是否达到拖拽起始条件
            _dragStartPoint = e.GetPosition(this.treeViewProducts);
            // 重置拖拽状态标志变量
            _isDragging = false;
            // 根据数据绑定的数据进行分析，提前预备拖判断需要的数据，以便判断是否可以从数据树拖拽到视图窗口
            _pendingDragMaster = null;
            if (this.DataContext != null)
            {
                ApplicationVm appVM = this.DataContext as ApplicationVm;
                if (appVM != null && appVM.ActiveDocumentVm != null && appVM.ActiveDocumentVm.ActivePageVm != null)
                {
                    // Preview down fires before the clicked item is selected, so this takes the
                    // master from the page's current product; the Selected handler then replaces
                    // it with the clicked node's master.
                    _pendingDragMaster = appVM.ActiveDocumentVm.SelectMasterByProduct(appVM.ActiveDocumentVm.ActivePageVm.SelectednicProduct);
                }
            }
        }
        #endregion


        #region 右键菜单打开网站
        private void MenuItemUrl_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = treeViewProducts.SelectedItem;
            if (selectedItem == null)
                return;

            // 打开产品页面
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
