/*
 * Code-behind for the product search panel, which works on a PageVm in its DataContext. The search
 * and clear buttons refresh the view of NicProductsViewSource so its filter runs again, and clear
 * clears SearchMatchText first. A grid selection sets PageVm.SelectednicProduct and looks up the
 * matching Visio master. A left-button press records a start point, and a mouse move past the
 * system drag threshold starts a copy drag-and-drop that carries that master. Focus events on the
 * match box register it with ApplicationVm so the host's key input reaches it.
 */
using System.Windows.Controls;
using MellaLor.Model;
using MellaLor.ViewModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows.Input;
using VST = Microsoft.Office.Tools;
using System.Windows;
using System.Runtime.CompilerServices;
using MellaLor.Logging;
using System.IO.Packaging;
using System.Runtime.Remoting.Messaging;
using System.Windows.Markup.Localizer;
using Microsoft.Office.Interop.Visio;
using Window = System.Windows.Window;
using ComboBox = System.Windows.Controls.ComboBox;

namespace MellaLor.UI
{
    /// <summary>Interaction logic for UserControlSearch.xaml</summary>
    public partial class UserControlSearch : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Grid-relative point of the last left-button press; it is null before any press and after
        /// a drag ends, so MouseMove cannot start another drag until the next press.
        /// </summary>
        private Point? _dragStartPoint;
        /// <summary>
        /// Set while DoDragDrop runs, so that mouse moves raised during that blocking call do not
        /// start a nested drag.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Master that a drag carries as its payload; while it is null, no drag starts.
        /// </summary>
        private Microsoft.Office.Interop.Visio.Master _pendingDragMaster;

        public UserControlSearch()
        {
            InitializeComponent();
        }


        private void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext != null)
            {
                PageVm pageVm = this.DataContext as PageVm;
                if (pageVm != null)
                {
                    // Refreshing the view runs its filter and sort again, so the result list
                    // follows the current match text.
                    pageVm.NicProductsViewSource.View.Refresh();
                }
            }
        }

        private void UserControl_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
        }

        private void ButtonClearFilter_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext != null)
            {
                PageVm pageVm = this.DataContext as PageVm;
                if (pageVm != null)
                {
                    // The text is cleared before the refresh, so the refresh below runs against
                    // empty match text.
                    pageVm.SearchMatchText =  string.Empty;
                    pageVm.NicProductsViewSource.View.Refresh();
                }
            }
        }

        /// <summary>
        /// While the match box has the focus, the host's key messages edit its text instead of the
        /// drawing (ApplicationVm.MessageForAddon).
        /// </summary>
        private void textBoxMatch_GotFocus(object sender, RoutedEventArgs e)
        {
            PageVm pageVm = this.DataContext as PageVm;
            if (pageVm != null)
            {
                pageVm.DocumentVm.ApplicationVm.CurrentTextBox = textBoxMatch;
            }
        }

        private void textBoxMatch_LostFocus(object sender, RoutedEventArgs e)
        {
            PageVm pageVm = this.DataContext as PageVm;
            if (pageVm != null)
            {
                // Released on focus loss so key messages go back to the drawing.
                pageVm.DocumentVm.ApplicationVm.CurrentTextBox = null;
            }
        }

        private void dataGridResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void dataGridResults_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A drag needs a held left button, a recorded press and a master to carry.
            if (e.LeftButton != MouseButtonState.Pressed || !_dragStartPoint.HasValue || _pendingDragMaster == null)
                return;
            var position = e.GetPosition(this.dataGridResults);
            // Offset from the press point. For example, a move from (10,10) to (15,11) gives
            // (-5,-1), and with a minimum horizontal distance of 4 the absolute X of 5 passes the
            // threshold.
            var dragVector = _dragStartPoint.Value - position;

            // Mouse moves that arrive while DoDragDrop is still running are ignored.
            if (_isDragging)
                return;

            if (System.Math.Abs(dragVector.X) > SystemParameters.MinimumHorizontalDragDistance ||
                System.Math.Abs(dragVector.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                _isDragging = true;
                try
                {
                    // Blocks until the drop ends, and offers the Master object as the data, for
                    // copying only.
                    DragDrop.DoDragDrop(this, _pendingDragMaster, DragDropEffects.Copy);
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so a failed drag does not escape the
                    // mouse handler.
                    Flogger.WriteError(Flogger.GetFlogDetail("dataGridResults", ex));
                }
                finally
                {
                    _isDragging = false;
                    // With the start point cleared, another drag needs a new button press.
                    _dragStartPoint = null;

                }
            }
        }

        private void dataGridResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext != null)
            {
                var pageVm = this.DataContext as PageVm;

                if (pageVm != null)
                {
                 
                    // An empty selection, or an item that is not a nicProduct, sets null here.
                    pageVm.SelectednicProduct = this.dataGridResults.SelectedItem as nicProduct;
                    // PreviewMouseLeftButtonDown runs before the grid changes its selection, so it
                    // takes the master of the previously selected product. This handler then
                    // replaces it with the master of the row that was just clicked.
                    _pendingDragMaster = pageVm.DocumentVm.SelectMasterByProduct(pageVm.SelectednicProduct);
                }
            }
        }

        private void dataGridResults_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Every press resets all drag state first, so a master or flag from an earlier press
            // cannot carry over.
            _dragStartPoint = e.GetPosition(this.dataGridResults);
            _isDragging = false;
            _pendingDragMaster = null;
            if (this.DataContext != null)
            {
                var pageVm = this.DataContext as PageVm;

                if (pageVm != null)
                {
                    // On a press, only a product that is already selected supplies a master;
                    // pressing a new row leaves null until SelectionChanged fills it in.
                    if (pageVm.SelectednicProduct != null)
                    {
                        _pendingDragMaster = pageVm.DocumentVm.SelectMasterByProduct(pageVm.SelectednicProduct);
                    }
                }
            }
        }
    }
}
