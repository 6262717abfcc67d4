using Microsoft.Office.Interop.Visio;

using System;
using System.Linq;
using System.Windows;

using Microsoft.Win32;

using Connect = Microsoft.Office.Interop.Visio.Connect;
using Document = Microsoft.Office.Interop.Visio.Document;
using Page = Microsoft.Office.Interop.Visio.Page;

namespace MellaLor.Util
{
    internal class Diagramming
    {
        private Shape shapePortfolioHolder;
        private Document document;

        private Page page;


        /// <summary>
        /// Fetches every container shape on the active page, nested ones included; the shapes found
        /// are discarded.
        /// </summary>
        internal Diagramming(Document _document)
        {
            document = _document;

            if (document != null)
            {
                Page myPage = document.Application.ActivePage;
                Array containerIds = myPage.GetContainers(VisContainerNested.visContainerIncludeNested);
                for (int i = 0; i <= containerIds.GetUpperBound(0); i++)
                    _ = myPage.Shapes.ItemFromID[(int)containerIds.GetValue(i)];
            }
        }

        public Shape ShapePortfolioHolder
        {
            get => shapePortfolioHolder;
            set => shapePortfolioHolder = value;
        }
        internal Document VisioDocument
        {
            get
            {
                return document;
            }
            set
            {
                document = value;
                // Unlike the constructor, a null document here throws.
                Page myPage = document.Application.ActivePage;
                Array containerIds = myPage.GetContainers(VisContainerNested.visContainerIncludeNested);
                for (int i = 0; i <= containerIds.GetUpperBound(0); i++)
                    _ = myPage.Shapes.ItemFromID[(int)containerIds.GetValue(i)];

            }
        }

        /// <summary>
        /// Recordset names are compared without regard to case.
        /// </summary>
        internal bool DocumentRecordsetExists(string name)
        {
            if (document == null || name.Length == 0)
                return false;

            foreach (DataRecordset dr in document.DataRecordsets)
                if (dr.Name.ToLower() == name.ToLower())
                    return true;
            return false;
        }
        internal DataRecordset GetDocumentRecordset(string name)
        {
            if (document == null || name.Length == 0)
                return null;

            foreach (DataRecordset dr in document.DataRecordsets)
                if (dr.Name.ToLower() == name.ToLower())
                    return dr;

            return null;
        }

        /// <summary>
        /// Drops one linked shape per recordset row whose column equals the criteria; all errors
        /// are swallowed silently.
        /// </summary>
        public static void FilterAndDropLinked(Page targetPage, Master targetMaster, DataRecordset dataSource,
                                                      string targetColumn, string searchCriteria)
        {

            try
            {

                Array  rowIDs;
                int sx;

                string sqlString;

                // Build the SQL string using the method arguments.
                sqlString = targetColumn + "=" + "'" + (searchCriteria ?? "").Replace("'", "''") + "'";

                // Get all the row IDs and place them into a Variant.
                rowIDs = dataSource.GetDataRowIDs(sqlString);

                // Initialize sx to keep track of shape position on drawing page.
                sx = 0;

                // Iterate through each row ID in the list.
                for (int i = 0; i < rowIDs.Length; i++)
                {
                    // Drop a shape onto the drawing page from the current row ID.
                    targetPage.DropLinked(    //master
                              targetMaster
                            , sx % 8
                            , sx / 8 + 1
                            // dataRecordset ID
                            , dataSource.ID
                            // rowID
                            , (int)rowIDs.GetValue(i)
                            , true
                            );

                    sx = sx + 2;
                }
            }

            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Same result as FilterAndDropLinked, but matches rows in code by exact, case-sensitive
        /// string comparison instead of a query.
        /// </summary>
        public static void IterateAndDropLinked(Page targetPage, Master targetMaster, DataRecordset dataSource,
                                                      string targetColumnName, string searchCriteria)
        {

            try
            {
                Array rowIDs;
                int sx;
                int columnNumber = -1;



                // Find the column which matches the target column.

                for (int i = 1; i <= dataSource.DataColumns.Count; i++)
                {
                    // DataColumns is 1-based while row data arrays are 0-based, hence i - 1. If no
                    // column matches, nothing is dropped.
                    if (dataSource.DataColumns[i].Name.Equals(targetColumnName))
                    {
                        columnNumber = i - 1;
                        break;
                    }
                }
                if (columnNumber < 0) return;

                // Get all the row IDs and place them into a Variant.
                rowIDs = dataSource.GetDataRowIDs("");

                // Initialize sx to keep track of shape position on drawing page.
                sx = 0;

                // Iterate through each row ID in the list.
                for (int i = 0; i < rowIDs.Length; i++)
                {
                    // If column in current row has the same data as search criteria, then...
                    if (((string)dataSource.GetRowData((int)rowIDs.GetValue(i)).GetValue(columnNumber)).Equals(searchCriteria))
                    {
                        // Drop a shape onto the drawing page from the current row ID.
                        targetPage.DropLinked(    //master
                                  targetMaster
                                , sx % 8
                                , sx / 8 + 1
                                // dataRecordset ID
                                , dataSource.ID
                                //rowID
                                , (int)rowIDs.GetValue(i)
                                , true
                                );

                        sx = sx + 2;
                    }
                }

            }

            catch (Exception)
            {
            }
        }

    }
}
