/*
 * Code-behind for a WPF user control that shows a document, its pages and their shapes as a tree
 * of view models. Selecting a node sets the selectedPageVm and selectedShapeVm fields and rebuilds
 * the product summary of the DocumentVm in DataContext. The Select, Zoom, snap-in and visibility
 * menu actions later read those fields and do nothing while the field they need is null. The
 * summary can be exported to a new Excel workbook through COM interop or copied to the clipboard
 * as tab-separated text. The expand and collapse helpers walk the tree's generated item containers
 * rather than the data items.
 */
using MellaLor.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MellaLor.Logging;
using MellaLor.Util;
using MellaLor.ViewModel;
using Excel = Microsoft.Office.Interop.Excel;

namespace MellaLor.UI
{
    /// <summary>
    /// Interaction logic for UserControlDrawingTree.xaml
    /// </summary>
    public partial class UserControlDrawingTree : UserControl
    {
        /// <summary>
        /// Page of the last selected page or shape node. It is null after the document root is
        /// selected, and SelectItem and ZoomItem return early while it is null.
        /// </summary>
        private PageVm selectedPageVm;
        /// <summary>
        /// Shape of the last selected shape node, null for page and document nodes. Every
        /// shape-based context-menu handler returns early while it is null.
        /// </summary>
        private ShapeVm selectedShapeVm;

        public UserControlDrawingTree()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selected is a bubbling routed event, so marking it handled stops it from reaching
        /// further handlers on ancestor items, which would otherwise process the same selection
        /// again.
        /// </summary>
        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the item that was actually selected, whereas sender can be an
            // ancestor the event is bubbling through.
            var treeViewItem = e.OriginalSource as TreeViewItem;
            if (treeViewItem == null)
            {
                return;
            }

            // Summaries always go to the control's own DocumentVm, whatever node raised the event.
            var documentVm = DataContext as DocumentVm;
            if (documentVm == null)
            {
                return;
            }

            // The document root summarises the whole document and clears both fields, so Select
            // and Zoom then do nothing.
            if (treeViewItem.DataContext is DocumentVm)
            {
                documentVm.UpdateProductSummaryForDocument();
                selectedPageVm = null;
                selectedShapeVm = null;
                e.Handled = true;
                return;
            }

            var pageVm = treeViewItem.DataContext as PageVm;
            if (pageVm != null)
            {
                selectedPageVm = pageVm;
                selectedShapeVm = null;
                // A page passes its ShapeVms collection as it stands and clears the shape field,
                // so Select and Zoom then act on the whole page.
                documentVm.UpdateProductSummary(pageVm.ShapeVms);
                e.Handled = true;
                return;
            }

            var shapeVm = treeViewItem.DataContext as ShapeVm;
            if (shapeVm != null)
            {
                // A shape always sets both fields, so SelectItem and ZoomItem can rely on
                // selectedPageVm being non-null whenever selectedShapeVm is set.
                selectedPageVm = shapeVm.PageVm;
                selectedShapeVm = shapeVm;
                // The summary covers the shape and all of its descendants. For example, a chassis
                // with two snap-ins passes three ShapeVms.
                var shapes = GetShapeWithChildren(shapeVm);
                documentVm.UpdateProductSummary(shapes);
                // Only a shape with a product replaces the page's SelectednicProduct. A shape
                // without one leaves the previous value in place.
                if (shapeVm.Product != null)
                {
                    selectedPageVm.SelectednicProduct = shapeVm.Product;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Depth-first pre-order flattening: a shape A with children B (which has child D) and C
        /// yields A, B, D, C. Each level builds its own list and copies its children's lists into
        /// it.
        /// </summary>
        IEnumerable<ShapeVm> GetShapeWithChildren (ShapeVm shapeVm)
        {
            var result = new List<ShapeVm> { shapeVm };
            foreach (var child in shapeVm.ChildShapeVms)
            {
                result.AddRange(GetShapeWithChildren(child));
            }

            return result;
        }

        #region Event handlers in the context menu

        /// <summary>
        /// After rebuilding the pages, the summary is reset to cover the whole document, whichever
        /// node was selected before.
        /// </summary>
        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            var documentVm = DataContext as DocumentVm;
            if (documentVm != null)
            {
                documentVm.RefreshPageVms();
                // Also refresh the product summary when document is refreshed
                documentVm.UpdateProductSummaryForDocument();
            }
        }

        private void ButtonExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            ExportToExcel();
        }

        private void ButtonExportToClipboard_Click(object sender, RoutedEventArgs e)
        {
            CopyToClipboard();
        }

        private void buttonShow_Click(object sender, RoutedEventArgs e)
        {
            SelectItem();
        }

        /// <summary>
        /// Starts a new visible Excel instance, writes a header row and one row per summary item,
        /// turns the block into a filterable table and freezes the header. On success it leaves the
        /// workbook open for the user. On failure it closes the workbook unsaved and quits Excel.
        /// </summary>
        private void ExportToExcel()
        {
            var documentVm = DataContext as DocumentVm;
            // This guard also ensures the table below gets at least one data row under the header.
            if (documentVm == null || documentVm.ProductSummary == null || !documentVm.ProductSummary.Any())
            {
                System.Windows.MessageBox.Show("No data to export.", "Export to Excel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            Excel.Application excelApp = null;
            Excel.Workbook workbook = null;
            Excel.Worksheet worksheet = null;

            try
            {
                // Create Excel application
                excelApp = new Excel.Application();
                // DisplayAlerts is turned off so Excel prompts cannot interrupt the automation. It
                // is switched back on just before the success message.
                excelApp.Visible = true;
                excelApp.DisplayAlerts = false;

                workbook = excelApp.Workbooks.Add();
                // Excel COM collections are 1-based, so Sheets[1] is the first sheet of the new
                // workbook.
                worksheet = (Excel.Worksheet)workbook.Sheets[1];
                worksheet.Name = "Product Summary";

                // Add headers
                string[] headers = { "Qty", "Part Number", "Product Description", "Product Line", "Range", "Master", "Manufacturer" };
                for (int i = 0; i < headers.Length; i++)
                {
                    // Cells takes 1-based indices, so headers[i] lands in column i + 1 of row 1.
                    // Data therefore starts at row 2.
                    worksheet.Cells[1, i + 1] = headers[i];
                }

                // Format header row
                Excel.Range headerRange = worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[1, headers.Length]];
                // The header range spans row 1 from column 1 to column headers.Length, which is 7
                // columns.
                headerRange.Font.Bold = true;
                headerRange.Font.Size = 11;
                headerRange.Interior.Color = Excel.XlRgbColor.rgbLightBlue;
                headerRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;

                // Add data
                int row = 2;
                // The cell order below must match the headers array and the header line that
                // CopyToClipboard writes.
                foreach (var item in documentVm.ProductSummary)
                {
                    worksheet.Cells[row, 1] = item.Quantity;
                    // Null strings are written as "" so those cells stay blank text.
                    worksheet.Cells[row, 2] = item.PartNumber ?? "";
                    worksheet.Cells[row, 3] = item.Description ?? "";
                    worksheet.Cells[row, 4] = item.ProductLine ?? "";
                    worksheet.Cells[row, 5] = item.Range ?? "";
                    worksheet.Cells[row, 6] = item.MasterName ?? "";
                    worksheet.Cells[row, 7] = item.Manufacturer ?? "";
                    // After the loop, row is one past the last data row. For example, with 3
                    // items, rows 2 to 4 are written, row ends at 5, and the table range spans
                    // rows 1 to 4.
                    row++;
                }

                // Create a range for the table
                Excel.Range dataRange = worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[row - 1, headers.Length]];

                // Create a table with filter (Excel ListObject)
                Excel.ListObject listObject = worksheet.ListObjects.Add(
                    Excel.XlListObjectSourceType.xlSrcRange,
                    dataRange,
                    Type.Missing,
                    Excel.XlYesNoGuess.xlYes,
                    Type.Missing);
                // The table was created over that range with xlYes, so row 1 becomes its header
                // row with filter buttons. The name is assigned after creation.
                listObject.Name = "ProductSummaryTable";
                listObject.TableStyle = "TableStyleMedium2"; // Professional blue table style

                // Auto-fit columns
                worksheet.Columns.AutoFit();

                // Freeze header row
                worksheet.Rows[2].Select();
                // FreezePanes splits at the current selection, which the line above set to row 2,
                // so row 1 stays fixed while scrolling. This relies on the new sheet being the
                // active one in the window.
                excelApp.ActiveWindow.FreezePanes = true;

                // Select first cell
                worksheet.Cells[1, 1].Select();

                // Prompts are restored before the workbook is handed to the user.
                excelApp.DisplayAlerts = true;

                System.Windows.MessageBox.Show(
                    $"Successfully exported {documentVm.ProductSummary.Count} items to Excel.",
                    "Export to Excel",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The error is logged before the message box, so the log entry exists even while
                // the dialog is open.
                Flogger.WriteError(Flogger.GetFlogDetail("UserControlDrawingTree.ExportToExcel", ex));
                System.Windows.MessageBox.Show($"Error exporting to Excel: {ex.Message}", "Export Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                
                // The cast to _Workbook picks the Close method rather than the Close event that
                // Workbook also exposes. The empty catch blocks keep cleanup failures from
                // replacing the error already reported.
                if (workbook != null)
                {
                    try
                    {
                        ((Excel._Workbook)workbook).Close(false);
                    }
                    catch { }
                }
                // Excel is quit only on failure. On success the instance stays open for the user.
                if (excelApp != null)
                {
                    try
                    {
                        excelApp.Quit();
                    }
                    catch { }
                }
            }
            finally
            {
                // This block runs on success as well as on failure. It releases the runtime
                // callable wrappers child first, worksheet before workbook before application.
                // Releasing them does not close Excel.
                if (worksheet != null)
                {
                    Marshal.ReleaseComObject(worksheet);
                }
                if (workbook != null)
                {
                    Marshal.ReleaseComObject(workbook);
                }
                if (excelApp != null)
                {
                    Marshal.ReleaseComObject(excelApp);
                }
            }
        }

        /// <summary>
        /// Uses the same empty-summary guard as ExportToExcel. It builds one header line plus one
        /// line per item, with columns in the same order as the Excel export.
        /// </summary>
        private void CopyToClipboard()
        {
            var documentVm = DataContext as DocumentVm;
            if (documentVm == null || documentVm.ProductSummary == null || !documentVm.ProductSummary.Any())
            {
                System.Windows.MessageBox.Show("No data to export.", "Export to Clipboard", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                // Create tab-separated values for easy pasting into Excel
                var sb = new StringBuilder();
                sb.AppendLine("Qty\tPart Number\tProduct Description\tProduct Line\tRange\tMaster\tManufacturer");
                foreach (var item in documentVm.ProductSummary)
                {
                    // A null property interpolates as an empty string, so a missing part number
                    // still keeps its tab. For example, quantity 2 with a null part number starts
                    // the line with "2", then two tabs.
                    sb.AppendLine($"{item.Quantity}\t{item.PartNumber}\t{item.Description}\t{item.ProductLine}\t{item.Range}\t{item.MasterName}\t{item.Manufacturer}");
                }

                // Clipboard.SetText can throw when another process holds the clipboard; the catch
                // below logs and reports that case.
                System.Windows.Clipboard.SetText(sb.ToString());
                System.Windows.MessageBox.Show(
                    $"Successfully copied {documentVm.ProductSummary.Count} items to clipboard.",
                    "Export to Clipboard",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("UserControlDrawingTree.CopyToClipboard", ex));
                System.Windows.MessageBox.Show($"Error copying to clipboard: {ex.Message}", "Export Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// With only a page selected, it switches the active window to that page. With a shape
        /// selected, it selects the shape by its ID on the shape's own page.
        /// </summary>
        private void SelectItem()
        {
            if (selectedPageVm == null) { return; }
            if (selectedShapeVm == null)
            {
                Globals.ThisAddIn.Application.ActiveWindow.Page = selectedPageVm.Page;
                return;
            }
            VisioHelpers.SelectShapeById(selectedShapeVm.PageVm.Page, selectedShapeVm.Shape.ID);
        }

        /// <summary>
        /// Works the same way as SelectItem, except that a selected shape is zoomed to instead of
        /// selected.
        /// </summary>
        private void ZoomItem()
        {
            if (selectedPageVm == null) { return; }
            if (selectedShapeVm == null)
            {
                Globals.ThisAddIn.Application.ActiveWindow.Page = selectedPageVm.Page;
                return;
            }
            VisioHelpers.ZoomToShapeByID(selectedShapeVm.PageVm.Page, selectedShapeVm.Shape.ID);
        }

        private void MenuItem_ExpandAll_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem is the bound view model, not a TreeViewItem, so its container has to be
            // looked up before it can be expanded.
            var selectedItem = treeViewDrawing.SelectedItem;
            if (selectedItem == null) { return; }
            
            // A null result means the item's container could not be found among the realized ones,
            // and nothing is expanded.
            var treeViewItem = FindTreeViewItem(treeViewDrawing, selectedItem);
            if (treeViewItem != null)
            {
                ExpandAllRecursive(treeViewItem);
            }
        }

        private void MenuItem_CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = treeViewDrawing.SelectedItem;
            if (selectedItem == null) { return; }
            
            // As with Expand All, a selected item whose container cannot be found leaves the tree
            // unchanged.
            var treeViewItem = FindTreeViewItem(treeViewDrawing, selectedItem);
            if (treeViewItem != null)
            {
                CollapseAllRecursive(treeViewItem);
            }
        }

        private void MenuItem_Select_Click(object sender, RoutedEventArgs e)
        {
            SelectItem();
        }

        private void MenuItem_Zoom_Click(object sender, RoutedEventArgs e)
        {
            ZoomItem();
        }

        private void MenuItem_Export_Click(object sender, RoutedEventArgs e)
        {
            ExportToExcel();
        }

        private void MenuItem_Copy_Click(object sender, RoutedEventArgs e)
        {
            this.CopyToClipboard();
        }

        /// <summary>
        /// Expands the item and forces layout so the ItemContainerGenerator creates the children's
        /// containers. Without this, ContainerFromItem returns null for children of a
        /// never-expanded item and the recursion would stop at that level.
        /// </summary>
        private void ExpandAllRecursive(TreeViewItem item)
        {
            item.IsExpanded = true;
            item.UpdateLayout();
            
            foreach (var child in item.Items)
            {
                var childItem = item.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
                if (childItem != null)
                {
                    ExpandAllRecursive(childItem);
                }
            }
        }

        /// <summary>
        /// Collapses children before their parent. Children whose containers were never generated
        /// return null and are skipped.
        /// </summary>
        private void CollapseAllRecursive(TreeViewItem item)
        {
            foreach (var child in item.Items)
            {
                var childItem = item.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
                if (childItem != null)
                {
                    CollapseAllRecursive(childItem);
                }
            }
            item.IsExpanded = false;
        }

        /// <summary>
        /// Searches the container's direct children first, then descends depth-first into each
        /// realized child container. An item under a branch whose containers were never generated
        /// is not found, and the method returns null.
        /// </summary>
        private TreeViewItem FindTreeViewItem(ItemsControl container, object item)
        {
            if (container == null) { return null; }
            
            var treeViewItem = container.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            if (treeViewItem != null) { return treeViewItem; }

            foreach (var child in container.Items)
            {
                // TreeViewItem derives from ItemsControl, so each realized child can be searched
                // as a container in turn.
                var childContainer = container.ItemContainerGenerator.ContainerFromItem(child) as ItemsControl;
                if (childContainer != null)
                {
                    var found = FindTreeViewItem(childContainer, item);
                    if (found != null) { return found; }
                }
            }
            return null;
        }

        private void buttonZoom_Click(object sender, RoutedEventArgs e)
        {
            ZoomItem();
        }

        /// <summary>
        /// The selected shape is glued to a chassis (its ParentShape): the chassis's product and
        /// its User.ProductsThatAdd give the snap-ins offered, and the chosen one is placed on the
        /// free points after the selected shape.
        /// </summary>
        private void MenuItem_AddSnapIns_Click(object sender, RoutedEventArgs e)
        {
            // Page and document selections, and shapes with no ParentShape, are ignored.
            if (selectedShapeVm == null || selectedShapeVm.ParentShape == null) { return; }
            var pageVm = selectedShapeVm.PageVm;
            var chassis = selectedShapeVm.ParentShape;
            var chassisProduct = pageVm.DocumentVm.ApplicationVm.GetProductFromPartNumber(nicDrawing.GetPartNumber(chassis));
            // When TrySetSnapIns returns false, no dialog is shown and nothing is added.
            if (!pageVm.TrySetSnapIns(chassisProduct, pageVm.GetProductsThatAdd(chassis))) { return; }
            // ShowDialog returns a nullable bool, so only an explicit true continues. The dialog's
            // choices are then read back from pageVm.SelectedSnapIn and pageVm.SelectedQuantity.
            if (new WindowSnapIns(pageVm).ShowDialog() != true) { return; }
            nicDrawing.AddSnapIns(chassisProduct, chassis, selectedShapeVm.Shape, pageVm.SelectedSnapIn, nicDrawing.GetConnections(chassis, selectedShapeVm.Shape), pageVm.SelectedQuantity);
        }

        private void MenuItem_MoveSnapIn_Click(object sender, RoutedEventArgs e)
        {
            if (selectedShapeVm == null || selectedShapeVm.ParentShape == null) { return; }
            // Passes the parent, the shape and the connections between them to
            // nicDrawing.MoveShape.
            nicDrawing.MoveShape(selectedShapeVm.ParentShape, selectedShapeVm.Shape, nicDrawing.GetConnections(selectedShapeVm.ParentShape, selectedShapeVm.Shape));
        }

        private void MenuItem_RepeatItem_Click(object sender, RoutedEventArgs e)
        {
            if (selectedShapeVm == null || selectedShapeVm.ParentShape == null) { return; }
            // Adds exactly one more of the selected shape's product to the same parent, using the
            // parent-to-shape connections.
            nicDrawing.AddMore(selectedShapeVm.ParentShape, selectedShapeVm.Shape, selectedShapeVm.Product, 1, nicDrawing.GetConnections(selectedShapeVm.ParentShape, selectedShapeVm.Shape));
        }

        private void MenuItem_ShowThisAndWithin_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag supplies the setting name and must be set, because
            // Tag.ToString() is called on it. The handler itself supplies the boolean and the
            // scope string "This", "Within" or "ThisAndWithin".
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                selectedShapeVm.ChangeSettings(false, menuItem.Tag.ToString(), "ThisAndWithin");
            }
        }

        private void MenuItem_ShowThis_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                selectedShapeVm.ChangeSettings(false, menuItem.Tag.ToString(), "This");
            }
        }

        private void MenuItem_ShowWithin_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                selectedShapeVm.ChangeSettings(false, menuItem.Tag.ToString(), "Within");
            }
        }

        private void MenuItem_HideThisAndWithin_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                // Hide handlers pass true and Show handlers pass false, with the same three
                // scopes.
                selectedShapeVm.ChangeSettings(true, menuItem.Tag.ToString(), "ThisAndWithin");
            }
        }

        private void MenuItem_HideThis_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                selectedShapeVm.ChangeSettings(true, menuItem.Tag.ToString(), "This");
            }
        }

        private void MenuItem_HideWithin_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                selectedShapeVm.ChangeSettings(true, menuItem.Tag.ToString(), "Within");
            }
        }

        private void MenuItem_IncludeThisAndWithin_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                // Include handlers pass true and Exclude handlers pass false. Which setting
                // changes is decided by the menu item's Tag.
                selectedShapeVm.ChangeSettings(true, menuItem.Tag.ToString(), "ThisAndWithin");
            }
        }

        private void MenuItem_IncludeThis_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                selectedShapeVm.ChangeSettings(true, menuItem.Tag.ToString(), "This");
            }
        }

        private void MenuItem_IncludeWithin_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                selectedShapeVm.ChangeSettings(true, menuItem.Tag.ToString(), "Within");
            }
        }

        private void MenuItem_ExcludeThisAndWithin_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                selectedShapeVm.ChangeSettings(false, menuItem.Tag.ToString(), "ThisAndWithin");
            }
        }

        private void MenuItem_ExcludeThis_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                selectedShapeVm.ChangeSettings(false, menuItem.Tag.ToString(), "This");
            }
        }

        private void MenuItem_ExcludeWithin_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                if (selectedShapeVm == null) { return; }
                selectedShapeVm.ChangeSettings(false, menuItem.Tag.ToString(), "Within");
            }
        }

        #endregion

        /// <summary>
        /// Keeps the selection fields in step when the tree's SelectedItem changes. A shape without
        /// a product leaves both fields and the page's product as they were.
        /// </summary>
        private void treeViewDrawing_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is ShapeVm shapeVm)
            {
                if (shapeVm.Product != null)
                {
                    shapeVm.PageVm.SelectednicProduct = shapeVm.Product;
                    selectedShapeVm = shapeVm;
                    selectedPageVm = shapeVm.PageVm;
                }
            }
            else if (e.NewValue is PageVm pageVm)
            {
                // Selecting a page clears its selected product and points Select and Zoom at the
                // page itself.
                pageVm.SelectednicProduct = null;
                selectedShapeVm = null;
                selectedPageVm = pageVm;
            }
            else if (e.NewValue is DocumentVm documentVm)
            {
                // A document selection clears the product of ActivePageVm, so ActivePageVm must be
                // non-null here. Both fields are cleared.
                documentVm.ActivePageVm.SelectednicProduct = null;
                selectedShapeVm = null;
                selectedPageVm = null;
            }
        }

        void RefreshMenus(bool forShapeVm)
        {
        }
    }
}
