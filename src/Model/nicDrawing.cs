/*
 * Wraps one open Visio drawing: it advises the drawing's master-added and page-added events to
 * itself, handles them in VisEventProc, and removes them again on Dispose. Its static helpers read
 * a chassis shape's connection points into a list of tuple records (GetConnections), each holding
 * a point's position and type and which glued shape occupies it, and later methods walk that
 * ordered list to find free points of the same type. MoveShape and AddMore prompt the user, while
 * AddSnapIns takes its count as an argument; all three then reglue, drop or duplicate items
 * through DropProductOnNextAvailablePort, which writes back into the list so that repeated drops
 * skip points already taken. GetRemainingPorts counts free points along a target's connection rows
 * by way of checkConnections, getConnectionSteps and the geometry tests below them. The tuple
 * lists these methods take have the layout GetConnections builds, and records are matched by row,
 * position and shape ID.
 */
using MellaLor.Logging;
using MellaLor.Services;
using MellaLor.Util;
using Microsoft.Office.Interop.Visio;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MellaLor.Model
{
    /// <summary>
    /// The class is COM-visible because AddAdviseEvents passes this instance to Visio as the
    /// IVisEventProc sink, and Visio calls VisEventProc on it through COM.
    /// </summary>
    [ComVisible(true)]
    public class nicDrawing : IVisEventProc, IDisposable
    {
        private static bool isMoving;

        private readonly SortedList<string, nicProduct> partsList = new SortedList<string, nicProduct>();
        private readonly SortedList<string, SortedList<string, nicProduct>> prefixList = new SortedList<string, SortedList<string, nicProduct>>();
        private readonly SortedList<string, nicMaster> mastersList = new SortedList<string, nicMaster>();
        private readonly SortedList<string, List<nicProduct>> rangesList = new SortedList<string, List<nicProduct>>();
        private readonly SortedList<string, List<nicProduct>> productLinesList = new SortedList<string, List<nicProduct>>();
        private readonly SortedList<string, SortedList<string, nicMaster>> stencilsList = new SortedList<string, SortedList<string, nicMaster>>();
        private readonly SortedList<string, nicItem> itemsList = new SortedList<string, nicItem>();
        private readonly Dictionary<string, int> shapesToDelete = new Dictionary<string, int>();
        private readonly Dictionary<string, int> shapesToReorder = new Dictionary<string, int>();
        private readonly Dictionary<string, int> shapesToUpdate = new Dictionary<string, int>();
        internal object DragSource;
        internal nicProduct DragProduct;

        private Microsoft.Office.Interop.Visio.Application visioApplication;
        private Microsoft.Office.Interop.Visio.Document visioDocument;
        private Window theAnchorWindow;
        /// <summary>
        /// Nesting counter for BeginEventExcludeRange and EndEventExcludeRange; while it is above
        /// zero, VisEventProc ignores every event.
        /// </summary>
        private int excludingDocumentEvents;

        private bool isChangingHideText;
        private bool isChangingHideAssetData;
        private bool isChangingDisplayPartNumber;
        private bool isChangingDisplayAssetNumber;
        private const int errorVisioInvalidSheetIdentifier = -2032465756;

        private bool isUpdatingDataGraphic;
        private bool isNewLayout;
        /// <summary>
        /// Event objects returned by AddAdvise are kept so that UnAdviseEvents can disable, delete
        /// and release each one; a null field means that event is not advised.
        /// </summary>
        private Microsoft.Office.Interop.Visio.Event masterAddedEvent;
        private Microsoft.Office.Interop.Visio.Event connectionsAddedEvent;
        private Microsoft.Office.Interop.Visio.Event connectionsDeletedEvent;
        private Microsoft.Office.Interop.Visio.Event pageAddedEvent;
        private Microsoft.Office.Interop.Visio.Event pageDeletedEvent;
        private Microsoft.Office.Interop.Visio.Event pageChangedEvent;
        private Microsoft.Office.Interop.Visio.Event shapeAddedEvent;
        private Microsoft.Office.Interop.Visio.Event selectionDeletedEvent;
        private Microsoft.Office.Interop.Visio.Event beforeShapeTextEditEvent;
        private Microsoft.Office.Interop.Visio.Event textChangedEvent;
        private Microsoft.Office.Interop.Visio.Event formulaChangedEvent;
        private Microsoft.Office.Interop.Visio.Event docSavedEvent;
        private Microsoft.Office.Interop.Visio.Event docSavedAsEvent;
        private bool disposed;

        public event Action CountryChanged;

        /// <summary>
        /// Backing store for ListOfSubProducts; the setter stores the caller's list reference, so
        /// later changes to that list show up here.
        /// </summary>
        private SortedList<string, nicProduct> subpartsList = new SortedList<string, nicProduct>();

        /// <summary>
        /// The document and application are stored first because AddAdviseEvents advises on
        /// visioDocument and VisEventProc reads visioApplication, so both must be set before events
        /// can arrive.
        /// </summary>
        public nicDrawing(Microsoft.Office.Interop.Visio.Document vsoDocument)
        {
            // Save a reference to the Visio document.
            this.visioDocument = vsoDocument;

            // Save a reference to the Visio application.
            this.visioApplication = vsoDocument.Application;

            SetCountry();

            AddAdviseEvents();

            // The question is asked in a modal box each time a drawing object is built; answering
            // No leaves the anchor window as it is.
            if (AskToOpenAnchorBar())
            {
                OpenAnchorBar();
            }
        }

        private bool AskToOpenAnchorBar()
        {
            var answer = MessageBox.Show("Do you want to open the MellaLor Diagrammer window?", "AVT Diagrammer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return answer == DialogResult.Yes;
        }

        [CLSCompliant(false)]
        public Microsoft.Office.Interop.Visio.Document Document()
        {
            return this.visioDocument;
        }

        public SortedList<string, nicProduct> ListOfSubProducts { get => subpartsList; set => subpartsList = value; }

        /// <summary>
        /// Turns a glued cell into a two-digit slot label, or returns an empty string when the cell
        /// is not a connection point or its shape is neither kind recognised here. For a shape that
        /// IsVNEShape accepts, connection rows pair up: rows 1 and 2 give 01, rows 3 and 4 give 02,
        /// and row 0 gives 00. For a shape that IsNicShape accepts, the number is read from the row
        /// name instead.
        /// </summary>
        public static string GetUPosition(Microsoft.Office.Interop.Visio.Cell cnxn)
        {
            string answer = "";
            try
            {

                int iPosition = 0;
                string strPosition = "";

                if (IsVNEShape(cnxn.Shape))
                {
                    if (cnxn.Section == (short)VisSectionIndices.visSectionConnectionPts)
                    {
                        // DivRem only supplies the remainder: an even row is halved and an odd row
                        // is rounded up, so row 5 gives (5 + 1) / 2 = 3 and row 6 gives 3.
                        Math.DivRem(cnxn.Row, 2, out int iRem);
                        if (iRem == 0)
                            iPosition = cnxn.Row / 2;
                        else
                            iPosition = (cnxn.Row + 1) / 2;
                        answer = iPosition.ToString("00");
                    }
                }
                else if (IsNicShape(cnxn.Shape) && cnxn.Section == (short)VisSectionIndices.visSectionConnectionPts)
                {
                    // Only the prefix is compared case-insensitively; the remainder keeps its
                    // case. A row name shorter than eight characters makes Substring throw, so the
                    // catch logs it and the answer stays empty.
                    if (cnxn.RowName.ToUpper().Substring(0, 8) == "SLOTLEFT")
                    {
                        // The remainder is a number followed by one letter: SlotLeft12A leaves
                        // 12A, and 12 is parsed from everything but the last character. A body
                        // that is not numeric throws into the catch.
                        strPosition = cnxn.RowName.Substring(8);
                        iPosition = Convert.ToInt32(strPosition.Substring(0, strPosition.Length - 1));
                    }
                    else if (cnxn.RowName.ToUpper().Substring(0, 9) == "SLOTRIGHT")
                    {
                        strPosition = cnxn.RowName.Substring(9);
                        iPosition = Convert.ToInt32(strPosition.Substring(0, strPosition.Length - 1));
                    }
                    // A trailing A returns only the padded number (12A gives 12, 3A gives 03); any
                    // other suffix returns the remainder with its letter, such as 12B. If neither
                    // prefix matched, strPosition is empty, Substring(-1) throws, and the answer
                    // stays empty.
                    if (strPosition.Substring(strPosition.Length - 1).ToUpper() == "A")
                        answer = iPosition.ToString("00");
                    else
                        answer = strPosition;
                }
            }

            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the method returns the empty string
                // instead of throwing.
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.GetUPosition", ex));
            }

            return answer;
        }

        /// <summary>
        /// Places quantity copies of product on the chassis, each on the next free point of the
        /// same type after the previous one. The chain starts from the first directly glued record
        /// of shpItem (the one with a width above zero). Because the glued shape passed on is null,
        /// each copy is a fresh drop of the product's master, not a duplicate of shpItem.
        /// </summary>
        public static void AddSnapIns(nicProduct chassis, Microsoft.Office.Interop.Visio.Shape shpChassis, Microsoft.Office.Interop.Visio.Shape shpItem, nicProduct product, List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns, int quantity)
        {
            try
            {
                // Zero or negative quantities, a missing shape, or a chassis without a master
                // place nothing.
                if (shpChassis == null || shpItem == null || quantity <= 0) return;
                if (shpChassis.Master == null) return;

                Selection selection = shpChassis.Application.ActiveWindow.Selection;
                double dLeft = 0d;
                double dBottom = 0d;
                double dRight = 0d;
                double dTop = 0d;
                // getShapeList gets a new dictionary because it Adds each selected shape by
                // NameID, and a key that is already present would make it throw.
                selection.BoundingBox((short)VisBoundingBoxArgs.visBBoxExtents, out dLeft, out dBottom, out dRight, out dTop);

                var shapesDict = new Dictionary<string, Microsoft.Office.Interop.Visio.Shape>();
                getShapeList(selection, ref shapesDict);

                // Find first connection for the given item (with valid geometry)
                var thisCnxn = cnxns.FirstOrDefault(c => c.isConnected && c.shapeid.Equals(shpItem.ID) && c.P.width > 0);
                (short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P) nextCnxn = default;

                // Each call returns the record of the point it filled, or the record it started
                // from when nothing was placed. That record becomes the start for the next call,
                // so copies chain along the track. The list is updated inside the call, so a later
                // call sees the points already taken.
                nextCnxn = DropProductOnNextAvailablePort(shpChassis, null, product, thisCnxn, ref cnxns);
                // Copies 2 up to quantity follow. Once a call returns a record with X of 0, later
                // iterations do nothing, so fewer than quantity copies can end up placed.
                for (int i = 2; i <= quantity; i++)
                {
                    if (nextCnxn.X != 0)
                    {
                        nextCnxn = DropProductOnNextAvailablePort(shpChassis, null, product, nextCnxn, ref cnxns);
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.AddSnapIns", ex));
            }
        }

        /// <summary>
        /// Asks how many free positions to shift a glued item along its chassis track, then reglues
        /// it there. A positive answer moves forward in list order and a negative one moves
        /// backward. Only shpItem is reglued; the rest of the selection appears only in the prompt
        /// text.
        /// </summary>
        public static void MoveShape(Microsoft.Office.Interop.Visio.Shape shpChassis, Microsoft.Office.Interop.Visio.Shape shpItem, List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns)
        {
            try
            {
                (short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P) nextCnxn = default;

                string strCaption = "Move Snap-In";
                Selection selection = null;
                string strPositions;
                double dLeft;
                double dBottom;
                double dRight;
                double dTop;
                string shapeList;
                int iPositions = 0;
                // An item with no outgoing glue has no place on a track, so the user is told and
                // nothing moves.
                if (shpItem.Connects.Count == 0)
                {
                    MessageBox.Show("Sorry, you must have already glued this " + shpItem.Master.Name + " to a suitable shape!", strCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                selection = shpItem.Application.ActiveWindow.Selection;
                selection.BoundingBox((short)VisBoundingBoxArgs.visBBoxExtents, out dLeft, out dBottom, out dRight, out dTop);
                var shapesDict = new Dictionary<string, Microsoft.Office.Interop.Visio.Shape>();
                shapeList = getShapeList(selection, ref shapesDict);

                // The item's anchor is its first directly glued record, the one whose width
                // GetConnections filled in; points the item only covers carry width 0.
                var thisCnxn = cnxns.FirstOrDefault(c => c.isConnected && c.shapeid.Equals(shpItem.ID) && c.P.width > 0);
                // The track is the line of same-type points through the anchor. If more of them
                // share its Y than its X, the track is that row, otherwise that column. With 8
                // same-type points at the anchor's Y and 2 at its X the row is used, and a tie
                // picks the column.
                List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> copyCnxns = cnxns.Where(c => c.pointType.Equals(thisCnxn.pointType)).ToList();
                int pointsInRow = copyCnxns.Count(c => c.Y.Equals(thisCnxn.Y));
                int pointsInColumn = copyCnxns.Count(c => c.X.Equals(thisCnxn.X));

                List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> trackCnxns;
                if (pointsInRow > pointsInColumn)
                    trackCnxns = copyCnxns.Where(c => c.Y.Equals(thisCnxn.Y)).ToList();
                else
                    trackCnxns = copyCnxns.Where(c => c.X.Equals(thisCnxn.X)).ToList();

                // Count the free positions behind this shape
                int currentCnxn = 0;
                // thisCnxnSkipped counts the item's own points on the track: directly glued ones
                // always, covered ones (width 0) only when their type matches. After the item is
                // passed, each free same-type point counts as one slot, and i jumps ahead by the
                // item's span minus one so that slots are counted in whole item widths. With an
                // item spanning 2 points followed by 4 free points, the free points at indexes 2
                // and 4 count, so currentCnxn ends at 2.
                int thisCnxnSkipped = 0;
                for (int i = 0; i < trackCnxns.Count; i++)
                {
                    var c = trackCnxns[i];
                    if (c.isConnected && c.shapeid.Equals(shpItem.ID))
                    {
                        if (c.P.width == 0)
                        { if (c.pointType.Equals(thisCnxn.pointType)) thisCnxnSkipped++; }
                        else thisCnxnSkipped++;
                    }
                    else if (thisCnxnSkipped > 0 && !c.isConnected && c.pointType.Equals(thisCnxn.pointType))
                    {
                        // nextCnxn keeps the first free point found; a default tuple is recognised
                        // by both of its coordinates being 0.
                        if (nextCnxn.Y.Equals(0d) && nextCnxn.X.Equals(0d)) nextCnxn = c;
                        currentCnxn++;
                        i += (thisCnxnSkipped - 1);
                    }
                }
                // The prompt shows the selection count, the maximum counted above and the
                // per-description summary from getShapeList, with 1 as the default answer.
                strPositions = InputBoxService.Show($"How many positions do you want to move ({selection.Count} items [Max {currentCnxn}]) :\n{shapeList} ?", $"{shpItem.Master.Name} Mover", "1");
                // Cancelling or clearing the box returns quietly; text that is not a whole number
                // gets a message.
                if (string.IsNullOrEmpty(strPositions)) { return; }
                else if (!IsNumeric(strPositions))
                {
                    MessageBox.Show("Sorry, you must enter a number!", strCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                iPositions = Convert.ToInt32(strPositions);
                // The step counter below reaches 1 (or -1) on the item's own end point, so the
                // requested count is pushed one step further from zero: an answer of 2 becomes 3
                // and -1 becomes -2. An answer of 0 becomes 1, which no free point can match, so
                // nothing moves.
                iPositions = iPositions < 0 ? iPositions - 1 : iPositions + 1;
                var startCnxn = trackCnxns.FirstOrDefault(c => c.isConnected && c.shapeid.Equals(shpItem.ID) && c.P.width > 0);
                // Whether the item is a line comes from Visio's OneD property of the glued shape,
                // not from the stored record.
                var isOneD = Convert.ToBoolean(shpChassis.ContainingPage.Shapes.ItemFromID[startCnxn.shapeid].OneD);

                // end is the item's last record on the track, where the count starts. For a 1-D
                // item it is instead the last record of the item at the smallest X among its
                // directly glued points, so a line glued at both ends counts from its leftmost
                // end.
                var end = trackCnxns.LastOrDefault(c => c.shapeid.Equals(startCnxn.shapeid));
                if (isOneD)
                {
                    var firstCnxn = trackCnxns.Where(c => c.shapeid.Equals(startCnxn.shapeid) && c.P.width > 0).OrderBy(g => g.X).FirstOrDefault();
                    end = trackCnxns.LastOrDefault(c => c.shapeid.Equals(startCnxn.shapeid) && c.X.Equals(firstCnxn.X));
                }
                // When the item has no record on the track, end is the default tuple, recognised
                // by X 0, and the move is abandoned.
                if (end.X == 0)
                {
                    return;
                }

                bool bGlued = false;
                bool bFound = false;
                int iStep = 0;
                // Forward moves walk the track from its start and backward moves from its end. In
                // both, the counter is set on end and then advances once for each free point of
                // the anchor's type; occupied points are passed without counting. The loop stops
                // at the first point where the counter equals iPositions: for an answer of 2
                // (target 3), end gives 1, the next free point 2 and the one after it 3.
                if (iPositions > 0)
                {
                    for (int i = 0; i < trackCnxns.Count; i++)
                    {
                        var c = trackCnxns[i];
                        if (c.Equals(end))
                        {
                            nextCnxn = c;
                            bGlued = true;
                            iStep++;
                        }
                        else if (bGlued && !c.isConnected && c.pointType.Equals(startCnxn.pointType))
                        {
                            nextCnxn = c;
                            iStep++;
                            if (iStep.Equals(iPositions))
                            {
                                bFound = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    for (int i = trackCnxns.Count - 1; i >= 0; i--)
                    {
                        var c = trackCnxns[i];
                        if (c.Equals(end))
                        {
                            nextCnxn = c;
                            bGlued = true;
                            iStep--;
                        }
                        else if (bGlued && !c.isConnected && c.pointType.Equals(startCnxn.pointType))
                        {
                            nextCnxn = c;
                            iStep--;
                            if (iStep.Equals(iPositions))
                            {
                                bFound = true;
                                break;
                            }
                        }
                    }
                }

                // If the track runs out before the count is reached, bFound stays false and the
                // item stays where it is.
                if (bFound)
                {
                    int port = nextCnxn.Row;
                    // A 1-D item has BeginX glued to the chosen point and EndX glued to the first
                    // point in the full list on the same Y with a different X and the same type. A
                    // 2-D item has its first connection point glued to the chosen point.
                    if (isOneD)
                    {
                        shpItem.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXForm1D, (short)VisCellIndices.vis1DBeginX].GlueTo(shpChassis.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)port, (short)VisCellIndices.visCnnctX]);
                        var endPort = cnxns.FirstOrDefault(g => !g.X.Equals(nextCnxn.X) && g.Y.Equals(nextCnxn.Y) && g.pointType.Equals(nextCnxn.pointType));
                        shpItem.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXForm1D, (short)VisCellIndices.vis1DEndX].GlueTo(shpChassis.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, endPort.Row, (short)VisCellIndices.visCnnctX]);
                    }
                    else
                    {
                        shpItem.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, 0, (short)VisCellIndices.visCnnctX].GlueTo(shpChassis.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)port, (short)VisCellIndices.visCnnctX]);
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.MoveShape", ex));
            }
        }

        /// <summary>
        /// Asks how many extra copies of a glued item to add, offering the number of free slots
        /// after it as the default, and places them one after another. Unlike AddSnapIns it passes
        /// shpItem as the glued shape, so each copy is a duplicate of the item together with
        /// everything glued to it.
        /// </summary>
        public static void AddMore(Microsoft.Office.Interop.Visio.Shape shpChassis, Microsoft.Office.Interop.Visio.Shape shpItem, nicProduct product, int quantity, List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns)
        {
            try
            {
                if (shpItem == null || shpChassis == null) return;
                if (shpItem.Master == null) return;

                if (shpItem.Connects.Count == 0)
                {
                    MessageBox.Show("Sorry, you must have already glued this " + shpItem.Master.Name + " to a suitable shape!", "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                Selection selection = shpItem.Application.ActiveWindow.Selection;
                double dLeft = 0d;
                double dBottom = 0d;
                double dRight = 0d;
                double dTop = 0d;
                selection.BoundingBox((short)VisBoundingBoxArgs.visBBoxExtents, out dLeft, out dBottom, out dRight, out dTop);
                var shapesDict = new Dictionary<string, Microsoft.Office.Interop.Visio.Shape>();
                getShapeList(selection, ref shapesDict);

                // The anchor record, the row-or-column track choice and the slot count below work
                // as in MoveShape; here the count only supplies the prompt's default.
                var thisCnxn = cnxns.FirstOrDefault(c => c.isConnected && c.shapeid.Equals(shpItem.ID) && c.P.width > 0);
                List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> copyCnxns = cnxns.Where(c => c.pointType.Equals(thisCnxn.pointType)).ToList();
                int pointsInRow = copyCnxns.Count(c => c.Y.Equals(thisCnxn.Y));
                int pointsInColumn = copyCnxns.Count(c => c.X.Equals(thisCnxn.X));

                List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> trackCnxns;
                if (pointsInRow > pointsInColumn)
                    trackCnxns = copyCnxns.Where(c => c.Y.Equals(thisCnxn.Y)).ToList();
                else
                    trackCnxns = copyCnxns.Where(c => c.X.Equals(thisCnxn.X)).ToList();

                (short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P) nextCnxn = default;

                // Get the number of ports that this shape occupies...
                int currentCnxn = 0;
                int thisCnxnSkipped = 0;
                for (int i = 0; i < trackCnxns.Count; i++)
                {
                    var c = trackCnxns[i];
                    if (c.isConnected && c.shapeid.Equals(shpItem.ID))
                    {
                        if (c.P.width == 0)
                        { if (c.pointType.Equals(thisCnxn.pointType)) thisCnxnSkipped++; }
                        else thisCnxnSkipped++;
                    }
                    else if (thisCnxnSkipped > 0 && !c.isConnected && c.pointType.Equals(thisCnxn.pointType))
                    {
                        if (nextCnxn.Y.Equals(0d) && nextCnxn.X.Equals(0d)) nextCnxn = c;
                        currentCnxn++;
                        i += (thisCnxnSkipped - 1);

                    }
                }
                // The default answer is the free-slot count. The user may type more, in which case
                // each call after the free points run out ends without placing a copy.
                string strQty = InputBoxService.Show("How many more " + shpItem.Master.Name + " items \n do you want to add to " + shpChassis.Master.Name + "?", shpItem.Master.Name + " Repeater", currentCnxn.ToString());
                if (string.IsNullOrEmpty(strQty)) { return; }

                else if (!IsNumeric(strQty))
                {
                    MessageBox.Show("Sorry, you must enter a number!", "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                else
                {
                    int count = Convert.ToInt32(strQty);
                    // Zero or negative answers add nothing.
                    if (count < 1) return;

                    // The chain starts from the item's own anchor record, so the first copy lands
                    // on the first free point after the item.
                    nextCnxn = DropProductOnNextAvailablePort(shpChassis, shpItem, product, thisCnxn, ref cnxns);
                    for (int i = 2; i <= count; i++)
                    {
                        if (nextCnxn.X != 0)
                        {
                            nextCnxn = DropProductOnNextAvailablePort(shpChassis, shpItem, product, nextCnxn, ref cnxns);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.AddMore", ex));
            }
        }

        /// <summary>
        /// Looks up the product's master by its stencil name and master name; a null product gives
        /// null without a lookup.
        /// </summary>
        public static Microsoft.Office.Interop.Visio.Master GetMasterFromProduct(Microsoft.Office.Interop.Visio.Document document, nicProduct nicProduct)
        {
            if (nicProduct == null)
                return null;
            return VisioHelpers.GetMasterByName(document, nicProduct.Master.Stencil.StencilName, nicProduct.Master.Name);
        }

        /// <summary>
        /// Puts one copy of product on the first free point of currentCnxn's type that follows the
        /// shape recorded in currentCnxn, marks the following points the copy covers as taken, and
        /// returns the record of the point it glued to. When nothing is placed it returns the start
        /// record it found. It returns a default tuple (X of 0) when no master is found, when the
        /// shape has no record, or when an exception is logged.
        /// </summary>
        public static (short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, 
            (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P) 
            DropProductOnNextAvailablePort(Microsoft.Office.Interop.Visio.Shape shpChassis, Microsoft.Office.Interop.Visio.Shape shpGlued, nicProduct product, 
                (short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P) currentCnxn, 
                ref List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns)
        {
            Microsoft.Office.Interop.Visio.Shape newSnapin = null;
            (short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P) nextCnxn = default;
            try
            {
                Microsoft.Office.Interop.Visio.Master master = GetMasterFromProduct(shpChassis.Document, product);
                if (master == null) return nextCnxn;

                // Whether the copy is glued by both ends or by one point follows the OneD property
                // of the shape in currentCnxn, the item being repeated.
                var isOneD = Convert.ToBoolean(shpChassis.ContainingPage.Shapes.ItemFromID[currentCnxn.shapeid].OneD);

                // startCnxn is the shape's last record in list order. For a 1-D shape it is the
                // last record at the smallest X among the shape's directly glued points, the same
                // end MoveShape uses.
                var startCnxn = cnxns.LastOrDefault(c => c.shapeid.Equals(currentCnxn.shapeid));
                var copyCnxns = cnxns.Where(c => c.shapeid.Equals(currentCnxn.shapeid) && c.P.width > 0);
                if (isOneD)
                {
                    var firstCnxn = copyCnxns.OrderBy(g => g.X).FirstOrDefault();
                    startCnxn = cnxns.LastOrDefault(g => g.shapeid.Equals(currentCnxn.shapeid) && g.X.Equals(firstCnxn.X));
                }
                // With no record for the shape nothing can be placed, so the default tuple is
                // returned.
                if (startCnxn.X == 0) return nextCnxn;

                bool bGlued = false;
                int iSkipped = 0;
                // The list is walked once in its stored order. Records before startCnxn are
                // ignored. After it, the first free same-type point (while iSkipped is still 0)
                // receives the copy, and later same-type points are tested against the copy's box.
                for (int i = 0; i < cnxns.Count; i++)
                {
                    var c = cnxns[i];
                    if (c.Equals(startCnxn))
                    {
                        nextCnxn = c;
                        bGlued = true;
                    }
                    else if (bGlued && !c.isConnected && c.pointType.Equals(currentCnxn.pointType) && iSkipped.Equals(0))
                    {
                        // Only one copy is placed per call: iSkipped becomes 1 here, which closes
                        // this branch for the rest of the walk.
                        nextCnxn = c;
                        iSkipped += 1;
                        // With no glued shape, the master is dropped at the chassis pin and then
                        // moved into place by the glue below. With a glued shape, SelectConnected
                        // selects it and every shape glued to it, the selection is duplicated, and
                        // its primary item is taken as the new copy.
                        if (shpGlued == null)
                        {
                            newSnapin = shpChassis.ContainingPage.Drop(master, shpChassis.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormPinX].ResultIU, shpChassis.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormPinY].ResultIU);
                        }
                        else
                        {
                            var dicShapes = new Dictionary<string, Microsoft.Office.Interop.Visio.Shape>();
                            dicShapes = SelectConnected(shpGlued, true, true, false, dicShapes);
                            shpGlued.Application.ActiveWindow.Selection.Duplicate();
                            newSnapin = shpGlued.Application.ActiveWindow.Selection.PrimaryItem;
                        }
                        int port = 0;
                        if (startCnxn.X != 0)
                        {
                            port = nextCnxn.Row;
                        }
                        // A 1-D copy has BeginX glued to the point and EndX glued to the first
                        // point in the list on the same Y with another X and the same type. A 2-D
                        // copy has its first connection point glued to the point.
                        if (isOneD)
                        {
                            newSnapin.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXForm1D, (short)VisCellIndices.vis1DBeginX].GlueTo(shpChassis.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)port, (short)VisCellIndices.visCnnctX]);
                            var endCnxn = cnxns.FirstOrDefault(g => !g.X.Equals(nextCnxn.X) && g.Y.Equals(nextCnxn.Y) && g.pointType.Equals(nextCnxn.pointType));
                            newSnapin.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXForm1D, (short)VisCellIndices.vis1DEndX].GlueTo(shpChassis.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, endCnxn.Row, (short)VisCellIndices.visCnnctX]);
                        }
                        else
                        {
                            newSnapin.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, 0, (short)VisCellIndices.visCnnctX].GlueTo(shpChassis.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)port, (short)VisCellIndices.visCnnctX]);
                        }

                        // The part number is stored as a quoted constant formula, so part ABC
                        // becomes the formula "ABC".
                        newSnapin.CellsU["Prop.PartNumber"].FormulaU = $"\"{product.PartNumber}\"";

                        // The tuple taken from the list is a copy, so its fields are changed here
                        // and then written back with cnxns[i] = c; without that write, later scans
                        // and later calls would still see the point as free. The record takes the
                        // new shape's pins and ID, and takes its size and glue cell from
                        // currentCnxn, so its width is above zero and it can serve as the anchor
                        // for the next call.
                        c.P.locPinX = newSnapin.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormLocPinX].ResultIU;
                        c.P.locPinY = newSnapin.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormLocPinY].ResultIU;
                        c.isConnected = true;
                        c.shapeid = newSnapin.ID;
                        c.formula = currentCnxn.formula;
                        c.P.iSection = currentCnxn.P.iSection;
                        c.P.iRow = currentCnxn.P.iRow;
                        c.P.width = currentCnxn.P.width;
                        c.P.height = currentCnxn.P.height;
                        c.P.isOneD = currentCnxn.P.isOneD;
                        cnxns[i] = c;
                        // From here on, nextCnxn describes the new copy, and the box test below is
                        // measured from it.
                        nextCnxn = c;
                    }
                    else if (bGlued && nextCnxn.X != 0 && c.pointType.Equals(currentCnxn.pointType))
                    {
                        // A same-type point lies under the copy when it is strictly inside the box
                        // from X − locPinX to X − locPinX + width, and the same in Y. For example,
                        // a copy glued at X 2.0 with locPinX 0.5 and width 1.0 covers points with
                        // 1.5 < X < 2.5, so a point at 2.4 is covered and one at 2.5 is not.
                        bool insideX = c.X < nextCnxn.X - nextCnxn.P.locPinX + nextCnxn.P.width && c.X > nextCnxn.X - nextCnxn.P.locPinX;
                        bool insideY = c.Y < nextCnxn.Y - nextCnxn.P.locPinY + nextCnxn.P.height && c.Y > nextCnxn.Y - nextCnxn.P.locPinY;

                        // Covered points are recorded as taken by the copy but keep their own zero
                        // size, as in GetConnections. The first same-type point outside the box
                        // ends the walk and returns nextCnxn. Before any copy is placed, nextCnxn
                        // is startCnxn, so an occupied same-type point outside its box ends the
                        // call and returns startCnxn without a drop.
                        if (insideX && insideY)
                        {
                            iSkipped++;
                            c.isConnected = true;
                            c.shapeid = nextCnxn.shapeid;
                            c.formula = nextCnxn.formula;
                            c.P.iSection = nextCnxn.P.iSection;
                            c.P.iRow = nextCnxn.P.iRow;
                            c.P.isOneD = nextCnxn.P.isOneD;
                            cnxns[i] = c;
                        }
                        else
                        {
                            return nextCnxn;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.DropProductOnNextAvailablePort", ex));
            }

            return nextCnxn;

        }

        /// <summary>
        /// Adds to the window selection every shape glued to shpIn, directly or through other glued
        /// shapes, depth first, and records each one in dicShapes by NameID. A shape already in the
        /// dictionary is not visited again, which also stops the recursion on cycles. shpIn itself
        /// is selected when bIncludeSource is set but is not put in the dictionary.
        /// </summary>
        public static Dictionary<string, Microsoft.Office.Interop.Visio.Shape> SelectConnected(Microsoft.Office.Interop.Visio.Shape shpIn, bool bChildren, bool bIncludeSource, bool bDontDeselect, Dictionary<string, Microsoft.Office.Interop.Visio.Shape> dicShapes)
        {
            try
            {
                // Only the outermost call clears the selection; recursive calls pass bDontDeselect
                // as true so the shapes gathered so far stay selected.
                if (!bDontDeselect)
                    shpIn.Application.ActiveWindow.DeselectAll();

                if (bIncludeSource) //Selects the shape we're checking through
                    shpIn.Application.ActiveWindow.Select(shpIn, (short)VisSelectArgs.visSelect);

                // FromConnects lists the connections made onto shpIn, so each FromSheet is a shape
                // glued to it.
                foreach (Connect c in shpIn.FromConnects)
                {
                    if (!dicShapes.ContainsKey(c.FromSheet.NameID)) //We haven't done the shape below...
                    {
                        dicShapes.Add(c.FromSheet.NameID, c.FromSheet);
                        shpIn.Application.ActiveWindow.Select(c.FromSheet, (short)VisSelectArgs.visSelect);
                        //Selects the shape and looks for more shapes below it.
                        dicShapes = SelectConnected(c.FromSheet, true, true, true, dicShapes);
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.SelectConnected", ex));
            }
            return dicShapes;
        }

        /// <summary>
        /// Counts how many more copies of the selected item would fit along its target's connection
        /// rows, and returns 0 when the item has no master, is not glued or has no target.
        /// checkConnections finds the target and start row and trims the selection to shapes glued
        /// to that target; the trimmed selection is then measured and passed with them to
        /// getConnectionSteps, which does the count.
        /// </summary>
        public static int GetRemainingPorts(Microsoft.Office.Interop.Visio.Shape shpItem, int quantity, List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns)
        {
            int answer = 0;
            try
            {
                int iStart = 0;
                Microsoft.Office.Interop.Visio.Shape shpTarget = null;
                Microsoft.Office.Interop.Visio.Connect cconn = null;
                int iStep = 0;
                int iPointType = 0;
                int iSkipped = 0;
                int iLastSkipped = 0;
                bool bSourceIsHorizontal = false;
                bool bTargetIsHorizontal = false;
                bool bTargetIsMultiRow = false;
                double dWidth = 0;
                double dHeight = 0;
                bool bDownwards = false;
                var dicShapes = new Dictionary<string, Microsoft.Office.Interop.Visio.Shape>();
                Window visWindow = shpItem.Application.ActiveWindow;

                if (shpItem == null) return 0;
                if (shpItem.Master == null) return 0;

                // An unglued shape with exactly one connection point returns 0 at once. An unglued
                // shape with more points goes on, and checkConnections treats it as the target
                // itself.
                if (shpItem.Connects.Count == 0 && shpItem.RowCount[(short)VisSectionIndices.visSectionConnectionPts] == 1)
                {
                    return 0;
                }

                checkConnections(shpItem, cnxns, ref shpTarget, ref cconn, ref iStart, ref iPointType, ref bDownwards);

                if (cconn == null && shpTarget == null)
                {
                    return 0;
                }

                if (iStart < 0) return 0;

                var sel = visWindow.Selection;
                double dLeft = 0;
                double dBottom = 0;
                double dRight = 0;
                double dTop = 0;
                // The bounding box is read after checkConnections has deselected unrelated shapes,
                // so it covers only the item and the shapes glued to the same target;
                // isPointCovered tests points against this box.
                sel.BoundingBox((short)VisBoundingBoxArgs.visBBoxExtents, out dLeft, out dBottom, out dRight, out dTop);
                getShapeList(sel, ref dicShapes);
                getConnectionSteps(shpItem, shpTarget, cnxns, bDownwards, iStart, iPointType, quantity, dLeft, dRight, dBottom, dTop, dicShapes, ref iStep, ref iSkipped, ref iLastSkipped, ref bSourceIsHorizontal, ref bTargetIsHorizontal, ref bTargetIsMultiRow, ref answer, ref dWidth, ref dHeight);

                if (answer == 0)
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.GetRemainingPorts", ex));
            }
            return answer;
        }

        /// <summary>
        /// Accepts a whole number, with an optional sign, that Convert.ToInt32 then reads.
        /// </summary>
        public static bool IsNumeric(string value)
        {
            // An integer beyond the int range fails TryParse, so callers report it as not a number
            // instead of letting Convert.ToInt32 overflow.
            return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out _);
        }

        /// <summary>
        /// Moves shpItem to iPort on the target and moves every other selected shape by the same
        /// offset that its port in aryPorts has from iStart. With start 4, target port 10 and
        /// another shape at port 6, that shape goes to port 12. Nothing moves unless iPort exists
        /// on the target and has the point type in use.
        /// </summary>
        private static void moveItems(Microsoft.Office.Interop.Visio.Shape shpItem, Microsoft.Office.Interop.Visio.Shape shpTarget, Microsoft.Office.Interop.Visio.Selection sel, int iPort, int iTo, int iStep, int iLastGoodPort, int iStart, int iPointType, bool bDownwards, bool bSourceIsHorizontal, bool bTargetIsHorizontal, ref int[] aryPorts, Dictionary<string, Microsoft.Office.Interop.Visio.Shape> dicShapes)
        {
            try
            {
                int j = 0;
                int iSkipped = 0;
                int iSkipped1 = 0;
                int iStep1 = 0;

                if (shpTarget.CellsSRCExists[(short)VisSectionIndices.visSectionConnectionPts, (short)iPort, 0, 0] != 0 && shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iPort, (short)VisCellIndices.visCnnctType].ResultIU == iPointType)
                {
                    movePoint(shpItem, shpTarget, iPort, iStart, bDownwards, bSourceIsHorizontal, bTargetIsHorizontal, iPointType, ref iLastGoodPort, ref iStep1, dicShapes);
                    j = 0;
                    // j advances only for shapes other than shpItem, so aryPorts must list the
                    // other shapes' ports in the selection's order.
                    foreach (Microsoft.Office.Interop.Visio.Shape s in sel)
                    {
                        if (s != shpItem)
                        {
                            int newPort = (iPort + aryPorts[j] - iStart);
                            movePoint(s, shpTarget, newPort, iStart, bDownwards, bSourceIsHorizontal, bTargetIsHorizontal, iPointType, ref iSkipped, ref iSkipped1, dicShapes);
                            j++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.moveItems", ex));
            }
        }

        /// <summary>
        /// Reglues one shape to connection row iPort when that row exists, its D cell is 0, its
        /// type is iPointType, no shape outside dicShapes is glued there, and ignorePoint accepts
        /// it; otherwise nothing changes. On success iLastGoodPort becomes iPort and iSkipped is
        /// reset to 0.
        /// </summary>
        private static void movePoint(Microsoft.Office.Interop.Visio.Shape shpItem, Microsoft.Office.Interop.Visio.Shape shpTarget, int iPort, int iStart, bool bDownwards, bool bSourceIsHorizontal, bool bTargetIsHorizontal, int iPointType, ref int iLastGoodPort, ref int iSkipped, Dictionary<string, Microsoft.Office.Interop.Visio.Shape> dicShapes)
        {
            try
            {
                if (shpTarget.RowExists[(short)VisSectionIndices.visSectionConnectionPts, (short)iPort, 0] == 0)
                    return;

                if (shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iPort, (short)VisCellIndices.visCnnctD].ResultIU == 0 && shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iPort, (short)VisCellIndices.visCnnctType].ResultIU == iPointType)
                {
                    // Passing dicShapes lets a point held by another shape from the same selection
                    // count as free, since those shapes are being moved as well.
                    if (isAlreadyConnected(shpTarget, iPort, dicShapes))
                        return;
                    if (!ignorePoint(shpItem, shpTarget, iStart, iPort, bDownwards, bSourceIsHorizontal, bTargetIsHorizontal))
                    {
                        if (shpItem.OneD == 0)
                        {
                            // Cell names are one-based while rows are zero-based, so row iPort is
                            // Connections.X{iPort+1}; row 3, for example, is Connections.X4.
                            shpItem.Cells["Connections.X1"].GlueTo(shpTarget.Cells[$"Connections.X{iPort + 1}"]);
                        }
                        else
                        {
                            shpItem.Cells["BeginX"].GlueTo(shpTarget.Cells[$"Connections.X{iPort + 1}"]);
                            // A 1-D shape spans two points: EndX goes to the next row on the same
                            // Y as the begin point, as found by getEndPoint.
                            shpItem.Cells["EndX"].GlueTo(getEndPoint(shpTarget.Cells[$"Connections.X{iPort + 1}"]));
                        }

                        iLastGoodPort = iPort;
                        iSkipped = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.movePoint", ex));
            }
        }

        /// <summary>
        /// Counts into iRemaining the free points of the start's type along the target, walking
        /// rows away from iStart in the chosen direction. It also returns the orientations it works
        /// out and, in iLastSkipped, the largest run of skipped rows, and sets dWidth and dHeight
        /// to the size of the item's bounding box.
        /// </summary>
        private static void getConnectionSteps(Microsoft.Office.Interop.Visio.Shape shpItem, Microsoft.Office.Interop.Visio.Shape shpTarget, List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns,  bool bDownwards, int iStart, int iPointType, int quantity, double dLeft, double dRight, double dBottom, double dTop, Dictionary<string, Microsoft.Office.Interop.Visio.Shape> dicShapes, ref int iStep, ref int iSkipped, ref int iLastSkipped, ref bool bSourceIsHorizontal, ref bool bTargetIsHorizontal, ref bool bTargetIsMultiRow, ref int iRemaining, ref double dWidth, ref double dHeight)
        {
            try
            {
                int iEnd = 0;
                int iMax = 0;
                int iLastFreePort = 0;
                double dStartPointX = 0;
                double dStartPointY = 0;
                // Rows are walked upward with step +1 to the last row, unless User.NumberDown set
                // bDownwards, in which case the walk goes down toward row 0.
                if (!bDownwards)
                {
                    iStep = 1;
                    iMax = shpTarget.RowCount[(short)VisSectionIndices.visSectionConnectionPts] - 1;
                    iEnd = iStart + 1;
                }
                else
                {
                    iStep = -1;
                    iMax = 0;
                    iEnd = iStart - 1;
                }
                iRemaining = 0;
                iLastFreePort = iStart;

                iSkipped = 0;
                bSourceIsHorizontal = IsHorizontal(shpItem);
                double dX1 = 0d;
                double dY1 = 0d;
                double dX2 = 0d;
                double dY2 = 0d;

                shpItem.BoundingBox((short)VisBoundingBoxArgs.visBBoxExtents, out dX1, out dY1, out dX2, out dY2);

                // OrderBy is stable, so the second sort decides the order and ties keep the first
                // sort's order: records end up sorted by X, then by Y.
                var orderedCnxns = cnxns.OrderBy(c => c.Y).OrderBy(c => c.X);
                // The record just after the item's last one in that order, if there is one,
                // supplies the start point.
                var currentCnxn = orderedCnxns.LastOrDefault(c => c.shapeid.Equals(shpItem.ID));

                if (currentCnxn.X != 0)
                {
                    var followingCnxn = orderedCnxns.SkipWhile(c => !c.Equals(currentCnxn)).Skip(1).FirstOrDefault();
                    if (followingCnxn.X != 0)
                    {
                        dStartPointX = followingCnxn.X;
                        dStartPointY = followingCnxn.Y;
                    }
                }

                // The scan below runs only while both start coordinates are still zero, which is
                // the case when the item has no record or its last record is also the last in the
                // sorted order.
                if (dStartPointX == 0 && dStartPointY == 0)
                {
                    dStartPointX = shpTarget.Cells[$"Connections.X{iStart + 1}"].ResultIU;
                    dStartPointY = shpTarget.Cells[$"Connections.Y{iStart + 1}"].ResultIU;
                    // The item's box size is kept because isValidPoint uses it as the span one
                    // copy needs.
                    dWidth = dX2 - dX1;
                    dHeight = dY2 - dY1;
                    // pos chooses which later row is compared with the start to find the layout: 2
                    // (the next row, Connections.X{iStart+2}) when the target's Prop.Manufacturer
                    // equals the name tested below, and 3 (two rows on) otherwise. If that row
                    // does not exist, no count is made.
                    int pos = 2;
                    if (shpTarget.CellExists["Prop.Manufacturer", 0] == 0)
                        pos = 3;
                    else
                    {
                        if (!shpTarget.Cells["Prop.Manufacturer"].ResultStr[""].Equals("Peltelin", StringComparison.OrdinalIgnoreCase))
                            pos = 3;
                    }
                    if (shpTarget.CellExists[$"Connections.X{iStart + pos}", 0] == 0)
                        return;

                    // X values are compared after rounding to one decimal: the same X means the
                    // points run in a column (vertical target), a different X means a row. For
                    // example, 1.23 and 1.21 both become 1.2, so the target counts as vertical.
                    if (double.Parse(dStartPointX.ToString("0.0")) == double.Parse(shpTarget.Cells["Connections.X" + (iStart + pos)].ResultIU.ToString("0.0")))
                        bTargetIsHorizontal = false;
                    else
                        bTargetIsHorizontal = true;

                    // Each row from iEnd toward iMax falls into one of the cases below, and a case
                    // that breaks ends the count.
                    for (int i = iEnd; (iStep > 0 ? i <= iMax : i >= iMax); i += iStep)
                    {

                        // A row that lies inside the start copy's span, is at least quantity rows
                        // past iEnd, and is clear of the span around row quantity / 2 counts as
                        // remaining when the item is its own target, is skipped when ignorePoint
                        // rejects it, and otherwise ends the scan. quantity / 2 is integer
                        // division, so 5 gives row 2.
                        if (!isValidPoint(shpTarget, iStart, i, bSourceIsHorizontal, bTargetIsHorizontal, dWidth, dHeight) && i >= iEnd + quantity && isValidPoint(shpTarget, quantity / 2, i, bSourceIsHorizontal, bTargetIsHorizontal, dWidth, dHeight))
                        {
                            if (shpItem == shpTarget)
                                iRemaining++;
                            else if (ignorePoint(shpItem, shpTarget, iStart, i, bDownwards, bSourceIsHorizontal, bTargetIsHorizontal))
                                iSkipped++;
                            else if (i >= iEnd + quantity - 1 || !isValidPoint(shpTarget, quantity / 2, i, bSourceIsHorizontal, bTargetIsHorizontal, dWidth, dHeight))
                                break;
                        }

                        else if (ignorePoint(shpItem, shpTarget, iStart, i, bDownwards, bSourceIsHorizontal, bTargetIsHorizontal))
                        {
                            iSkipped++;
                        }
                        else if (isPointCovered(shpItem, shpTarget, iStart, iLastFreePort, i, bDownwards, bSourceIsHorizontal, bTargetIsHorizontal, dLeft, dRight, dBottom, dTop))
                        {
                            // A covered row adds skips in proportion to the item's height: 0.5 +
                            // Height / 1.75, truncated. A height of 3.5 adds 2, and a height of
                            // 1.0 adds 1.
                            iSkipped += (int)(0.5 + (shpItem.Cells["Height"].ResultIU / 1.75));
                        }
                        else
                        {
                            // Glue on this row from any shape ends the count, after counting the
                            // row as skipped.
                            if (isAlreadyConnected(shpTarget, i, null))
                            {
                                iSkipped++;
                                break;
                            }
                            if (shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)i, (short)VisCellIndices.visCnnctType].ResultIU == iPointType)
                            {
                                // iLastSkipped keeps the longest run of skips seen before a usable
                                // point.
                                if (iLastSkipped < iSkipped)
                                    iLastSkipped = iSkipped;
                                iSkipped = 0; //reset

                                if (isAlreadyConnected(shpTarget, i, dicShapes))
                                    break;

                                if (!ignorePoint(shpItem, shpTarget, iStart, i, bDownwards, bSourceIsHorizontal, bTargetIsHorizontal))
                                {
                                    // Each row that passes every test is one more free place;
                                    // iLastFreePort remembers it for isPointCovered and for the
                                    // gap check below.
                                    iRemaining++;
                                    iLastFreePort = i;
                                    iSkipped = 0; //reset
                                }
                                else
                                {
                                    iSkipped++;
                                }
                            }
                            else
                            {
                                // A row of another type ends the count once the walk is more than
                                // six rows past the last free row, after the skips are taken off.
                                // Going up with iLastFreePort 4, row 12 and 1 skip: 4 + 6 = 10 is
                                // less than 11, so the scan stops.
                                if (!bDownwards)
                                {
                                    if (iLastFreePort + 6 < i - iSkipped)
                                    {
                                        iLastSkipped = iSkipped;
                                        break;
                                    }
                                }
                                else
                                {
                                    if (iLastFreePort - 6 > i + iSkipped)
                                    {
                                        iLastSkipped = iSkipped;
                                        break;
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.getConnectionSteps", ex));
            }
        }

        /// <summary>
        /// Builds one record for each connection row of the chassis: the row index, X, Y and point
        /// type, whether a shape is glued there and which shape and cell, and, for directly glued
        /// points, the glued shape's pin, size and a 1-D flag. An unglued point takes over the
        /// record of the glued point before it when it lies inside that shape's box. Returns null
        /// if reading the shape fails, and otherwise the records sorted according to the chassis's
        /// User.NumberDown setting.
        /// </summary>
        public static List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> GetConnections(Microsoft.Office.Interop.Visio.Shape shpChassis, Microsoft.Office.Interop.Visio.Shape shpGlued)
        {
            List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns = new List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)>();
            bool bDownwards = false;
            try
            {
                const short section = (short)VisSectionIndices.visSectionConnectionPts;
                short pointCount = shpChassis.RowCount[section];
                //Get all the connection points and record info about them.
                (short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P) lastCnctedRow = (-1, 0, 0, 0, false, 0, "", (-1, -1, false, 0, 0, 0, 0));


                // lastCnctedRow holds the glued point being followed; a Row of -1 means there is
                // none.
                for (short row = 0; row < pointCount; row += 1)
                {
                    // Visio reports glue to a connection point with ToPart set to
                    // visConnectionPoint (100) plus the row, so row 3 is matched by ToPart 103.
                    // When several shapes share a point, only the first such connect is used.
                    var connect = shpChassis.FromConnects.Cast<Microsoft.Office.Interop.Visio.Connect>().FirstOrDefault(c => c.ToPart == row + 100);

                    //If the row defines a shape then get the shape info.
                    Microsoft.Office.Interop.Visio.Shape shpCnctr = null;
                    (short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P) info = (
                        row,
                        shpChassis.CellsSRC[section, row, (short)VisCellIndices.visCnnctX].ResultIU,
                        shpChassis.CellsSRC[section, row, (short)VisCellIndices.visCnnctY].ResultIU,
                        Convert.ToByte(shpChassis.CellsSRC[section, row, (short)VisCellIndices.visCnnctType].ResultIU),
                        connect != null,
                        (connect != null) ? connect.FromSheet.ID : 0,
                        (connect != null) ? connect.FromCell.Name : "",
                        ((connect != null) ? connect.FromCell.Section : (short)-1,
                         (connect != null) ? connect.FromCell.Row : (short)-1,
                         false, 0d, 0d, 0d, 0d));
                    // Only directly glued points get the glued shape's LocPin, Width and Height. A
                    // glued shape with exactly two connection points is marked 1-D when their X
                    // values differ. Points filled in below keep zeros here, which is why other
                    // methods look for width > 0 to find the directly glued record.
                    if (info.shapeid != 0)
                    {
                        shpCnctr = shpChassis.ContainingPage.Shapes.ItemFromID[info.shapeid];
                        info.P.locPinX = shpCnctr.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormLocPinX].ResultIU;
                        info.P.locPinY = shpCnctr.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormLocPinY].ResultIU;
                        info.P.width = shpCnctr.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormWidth].ResultIU;
                        info.P.height = shpCnctr.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormHeight].ResultIU;
                        if (shpCnctr.RowCount[section] == 2)
                        {
                            double dDiff = shpCnctr.CellsSRC[section, 0, (short)VisCellIndices.visCnnctX].ResultIU - shpCnctr.CellsSRC[section, 1, (short)VisCellIndices.visCnnctX].ResultIU;
                            info.P.isOneD = !(dDiff == 0d);
                        }
                    }

                    // The box is measured from the followed record: a point strictly between X −
                    // LocPinX and X − LocPinX + Width, and the same in Y, is taken to sit under
                    // that shape. With the followed point at X 3.0, LocPinX 0 and Width 0.8, a
                    // point at 3.5 is covered and one at 3.8 is not.
                    if (lastCnctedRow.X != 0 && lastCnctedRow.isConnected)
                    {
                        bool insideX = (info.X < (lastCnctedRow.X - lastCnctedRow.P.locPinX + lastCnctedRow.P.width)) && (info.X > (lastCnctedRow.X - lastCnctedRow.P.locPinX));
                        bool insideY = (info.Y < (lastCnctedRow.Y - lastCnctedRow.P.locPinY + lastCnctedRow.P.height)) && (info.Y > (lastCnctedRow.Y - lastCnctedRow.P.locPinY));

                        if (insideX && insideY)
                        {
                            var lastCnx = cnxns.FirstOrDefault(c => c.Row == lastCnctedRow.Row && c.X == lastCnctedRow.X && c.Y == lastCnctedRow.Y && c.pointType == lastCnctedRow.pointType);
                            if (lastCnx.Row != -1)
                            {
                                info.isConnected = true;
                                info.shapeid = lastCnctedRow.shapeid;
                                info.formula = lastCnctedRow.formula;
                                info.P.iSection = lastCnctedRow.P.iSection;
                                info.P.iRow = lastCnctedRow.P.iRow;
                                info.P.isOneD = lastCnctedRow.P.isOneD;
                            }
                        }
                        else
                        {
                            // Leaving the box drops the followed record, so covering never jumps
                            // across a gap.
                            lastCnctedRow = (-1, 0, 0, 0, false, 0, "", (-1, -1, false, 0, 0, 0, 0));
                        }
                    }
                    // Any connected record, direct or taken over, becomes the followed one. A
                    // taken-over record has zero size, so the next row falls outside its box and
                    // the following ends there unless that row has glue of its own.
                    if (info.isConnected)
                    {
                        lastCnctedRow = (info.Row, info.X, info.Y, info.pointType, info.isConnected, info.shapeid, info.formula,
                            (info.P.iSection, info.P.iRow, info.P.isOneD, info.P.locPinX, info.P.locPinY, info.P.width, info.P.height));
                    }
                    cnxns.Add(info);

                }

                //If wants to put first point to bottom...
                if (shpChassis.CellExists["User.NumberDown", 0] != 0) { bDownwards = Convert.ToBoolean(shpChassis.Cells["User.NumberDown"].ResultIU); }
            }

            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.GetConnections", ex));
                return null;
            }

            // With User.NumberDown true, records come back sorted by X, then by falling Y; with
            // the cell present but false, by X, then rising Y; without the cell, by falling Y,
            // then X. In each chain the last sort is the main key because OrderBy and
            // OrderByDescending are stable.
            if (bDownwards)
            {
                return cnxns.OrderByDescending(c => c.Y).OrderBy(c => c.X).ToList();
            }
            else if ((shpChassis.CellExists["User.NumberDown", 0]) != 0)
            {
                return cnxns.OrderBy(c => c.Y).OrderBy(c => c.X).ToList();
            }
            else
            {
                return cnxns.OrderBy(c => c.X).OrderByDescending(c => c.Y).ToList();
            }
        }

        /// <summary>
        /// Counts every connection row of the given type, glued or not, so the result is capacity
        /// rather than free places; it is 0 when the shape has no such rows or reading fails.
        /// </summary>
        public static int GetAvailablePorts(Microsoft.Office.Interop.Visio.Shape shpTarget, int iPointType)
        {
            int answer = 0;
            try
            {
                int iRowCount = shpTarget.get_RowCount((short)VisSectionIndices.visSectionConnectionPts);
                for (int i = 0; i < iRowCount; i++)
                {
                    if (shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)i, (short)VisCellIndices.visCnnctType].ResultIU == iPointType)
                    {
                        answer = answer + 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.GetAvailablePorts", ex));
            }
            return answer;
        }

        /// <summary>
        /// Tells whether a target point is clear of the span a copy at iStartPoint would cover;
        /// points of another type and the start point itself always pass. Coordinates are rounded
        /// to one decimal in the current culture before they are compared, so small differences
        /// vanish.
        /// </summary>
        private static bool isValidPoint(Microsoft.Office.Interop.Visio.Shape shpTarget, int iStartPoint, int iPoint, bool bSourceIsHorizontal, bool bTargetIsHorizontal, double dWidth, double dHeight)
        {
            double xSource = 0;
            double ySource = 0;
            double xTarget = 0;
            double yTarget = 0;
            int iTypeSource = 0;
            int iTypeTarget = 0;
            string numberFormat = "0.0";
            iTypeSource = (int)shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iStartPoint, (short)VisCellIndices.visCnnctType].ResultIU;
            iTypeTarget = (int)shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iPoint, (short)VisCellIndices.visCnnctType].ResultIU;
            xSource = shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iStartPoint, (short)VisCellIndices.visCnnctX].ResultIU;
            xTarget = shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iPoint, (short)VisCellIndices.visCnnctX].ResultIU;
            ySource = shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iStartPoint, (short)VisCellIndices.visCnnctY].ResultIU;
            yTarget = shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iPoint, (short)VisCellIndices.visCnnctY].ResultIU;
            // For a horizontal target, a later row fails when its X is below the start X plus
            // width, and an earlier row fails when its X is above the start X minus width. With
            // start X 1.0 and width 0.5, a later point at 1.3 fails and one at 1.5 passes. A
            // vertical target applies the same test to Y and height.
            if (bTargetIsHorizontal)
            {
                if (double.Parse(xTarget.ToString(numberFormat, CultureInfo.CurrentCulture)) < double.Parse((xSource + dWidth).ToString(numberFormat, CultureInfo.CurrentCulture)) &&
                    ((iPoint > iStartPoint) && (iTypeSource == iTypeTarget)))
                {
                    return false;
                }
                if (double.Parse(xTarget.ToString(numberFormat, CultureInfo.CurrentCulture)) > double.Parse((xSource - dWidth).ToString(numberFormat, CultureInfo.CurrentCulture)) &&
                    ((iPoint < iStartPoint) && (iTypeSource == iTypeTarget)))
                {
                    return false;
                }
                return true;
            }
            else
            {
                if (double.Parse(yTarget.ToString(numberFormat, CultureInfo.CurrentCulture)) < double.Parse((ySource + dHeight).ToString(numberFormat, CultureInfo.CurrentCulture)) &&
                    ((iPoint > iStartPoint) && (iTypeSource == iTypeTarget)))
                {
                    return false;
                }
                if (double.Parse(yTarget.ToString(numberFormat, CultureInfo.CurrentCulture)) > double.Parse((ySource - dHeight).ToString(numberFormat, CultureInfo.CurrentCulture)) &&
                    ((iPoint < iStartPoint) && (iTypeSource == iTypeTarget)))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Summarises a selection as lines of the form count * description. Shapes are grouped by
        /// their Prop.ProductDescription text when that cell has a formula and by master name
        /// otherwise, and each shape is added to dicShapes by NameID. Shapes described Card, Card
        /// and PSU give two lines, 2 * Card and 1 * PSU. A shape already in dicShapes makes Add
        /// throw into the catch.
        /// </summary>
        private static string getShapeList(Microsoft.Office.Interop.Visio.Selection sel, ref Dictionary<string, Microsoft.Office.Interop.Visio.Shape> dicShapes)
        {
            string answer = "";
            try
            {
                int i;
                var descriptionCounts = new Dictionary<string, int>();
                i = 0;
                foreach (Microsoft.Office.Interop.Visio.Shape s in sel)
                {
                    i++;
                    string shapedesc;
                    if (s.CellExists["Prop.ProductDescription", 0] != 0)
                    {
                        if (s.Cells["Prop.ProductDescription"].Formula.Length > 0)
                            shapedesc = s.Cells["Prop.ProductDescription"].ResultStr[""];
                        else
                            shapedesc = s.Master.Name;
                    }
                    else
                        shapedesc = s.Master.Name;
                    dicShapes.Add(s.NameID, s);
                    if (answer.Length > 0)
                        answer = answer + "\r\n" + i.ToString() + "\t" + shapedesc;
                    else
                        answer = i.ToString() + "\t" + shapedesc;
                    if (descriptionCounts.ContainsKey(shapedesc))
                        descriptionCounts[shapedesc] = descriptionCounts[shapedesc] + 1;
                    else
                        descriptionCounts.Add(shapedesc, 1);
                }
                answer = "";
                foreach (string strKey in descriptionCounts.Keys)
                {
                    if (answer.Length > 0)
                        answer = answer + "\r\n" + descriptionCounts[strKey] + " * " + strKey;
                    else
                        answer = descriptionCounts[strKey] + " * " + strKey;
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.getShapeList", ex));
            }
            return answer;
        }

        /// <summary>
        /// Works out the target shape, point type and numbering direction for GetRemainingPorts,
        /// resets the start row to 0, and trims the window selection to shapes glued to the target.
        /// An item with no outgoing glue is taken as the target itself, the first shape glued onto
        /// it becomes the item, and the point type is read from row 0. Otherwise the target is the
        /// sheet of the item's first outgoing connect.
        /// </summary>
        private static void checkConnections(Microsoft.Office.Interop.Visio.Shape shpItem, List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns, ref Microsoft.Office.Interop.Visio.Shape shpTarget, ref Microsoft.Office.Interop.Visio.Connect cnx, ref int iStart, ref int iPointType, ref bool bDownwards)
        {
            if (shpItem == null)
                return;

            try
            {
                iStart = 0;
                iPointType = 0;
                if (shpItem.Connects.Count == 0)
                {
                    shpTarget = shpItem;
                    // FromConnects is one-based, so [1] is the first shape glued onto the target.
                    if (shpItem.FromConnects.Count > 0)
                        shpItem = shpItem.FromConnects[1].FromSheet;
                    else
                        shpItem = null; // no glued item
                    if (shpTarget.RowCount[(short)VisSectionIndices.visSectionConnectionPts] == 0)
                        return; // don't try if no connection points
                    iPointType = Convert.ToInt32(shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iStart, (short)VisCellIndices.visCnnctType].ResultIU);
                }
                else
                {
                    shpTarget = shpItem.Connects.Cast<Microsoft.Office.Interop.Visio.Connect>().FirstOrDefault().ToSheet;
                }
                if (shpTarget == null) { return; }

                // User.NumberDown, when present, sets bDownwards; when it is absent, the caller's
                // value is kept.
                if (shpTarget.CellExists[("User.NumberDown"), 0] != 0)
                {
                    bDownwards = Convert.ToBoolean(shpTarget.Cells[("User.NumberDown")].ResultIU);
                }
                if (shpItem != null)
                {
                    // The item's last connected record supplies the point type, and the matching
                    // connect is found among the target's incoming connects by the row of the
                    // glued cell. If no connect matches, the user is told the item must be glued
                    // and cnx stays null.
                    var cnxnRow = cnxns.LastOrDefault(c => c.isConnected && c.shapeid.Equals(shpItem.ID));
                    if (cnxnRow.X != 0)
                    {
                        iPointType = cnxnRow.pointType;
                        cnx = shpTarget.FromConnects.Cast<Microsoft.Office.Interop.Visio.Connect>().FirstOrDefault(g => g.FromCell.Row == cnxnRow.P.iRow);
                    }
                    if (cnx == null)
                    {
                        MessageBox.Show("Sorry, you must have already glued this " + shpItem.Master.Name + " to a suitable shape!", "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                }

                var window = shpTarget.Application.ActiveWindow;
                // When several shapes are selected, or there is no item, each selected shape other
                // than the target and the item is deselected unless it is glued and its first
                // outgoing connect goes to the target.
                if (((shpItem != null) && (window.Selection.Count > 1)) || shpItem == null)
                {
                    foreach (Microsoft.Office.Interop.Visio.Shape selectedShape in window.Selection)
                    {
                        if (selectedShape != shpTarget)
                        {
                            if (shpItem == null || (selectedShape != shpItem))
                            {
                                if (selectedShape.Connects.Count == 0)
                                {
                                    window.Select(selectedShape, (short)VisSelectArgs.visDeselect);
                                }
                                else if (selectedShape.Connects[1].ToSheet != shpTarget)
                                {
                                    window.Select(selectedShape, (short)VisSelectArgs.visDeselect);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.checkConnections", ex));
            }
            return;
        }

        /// <summary>
        /// Returns how many rows lie between iStart and the next row in the walking direction that
        /// is on the same line and has the same type: the same Y when the source is vertical, the
        /// same X when it is horizontal. Going up from row 4 with a match at row 8 gives 8 − 5 + 1
        /// = 4; going down from row 4 with a match at row 1 gives 3 + 1 − 1 = 3. With no match, the
        /// last row scanned is used; with no row to scan, the null cell throws and −1 is returned.
        /// </summary>
        private static int getSkippedPoint(Microsoft.Office.Interop.Visio.Shape shpTarget, int iStart, List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns, bool bSourceIsHorizontal, bool bTargetIsHorizontal, bool bDownwards)
        {
            int answer = -1;
            try
            {
                int iFrom;
                int iEnd;
                Microsoft.Office.Interop.Visio.Cell celSource = null;
                double dSourceX = 0;
                double dSourceY = 0;
                int iStep;
                int iMax;
                short section = (short)VisSectionIndices.visSectionConnectionPts;
                if (bDownwards)
                {
                    iFrom = iStart - 1;
                    iMax = 0;
                    iStep = -1;
                }
                else
                {
                    iFrom = iStart + 1;
                    iMax = shpTarget.RowCount[section] - 1;
                    iStep = 1;
                }
                if (!bSourceIsHorizontal)
                {
                    dSourceY = shpTarget.CellsSRC[section, (short)iStart, (short)VisCellIndices.visCnnctY].ResultIU;
                    for (iEnd = iFrom; (iStep > 0) ? (iEnd <= iMax) : (iEnd >= iMax); iEnd += iStep)
                    {
                        celSource = shpTarget.CellsSRC[section, (short)iEnd, (short)VisCellIndices.visCnnctX];
                        if ((shpTarget.CellsSRC[section, (short)iEnd, (short)VisCellIndices.visCnnctY].ResultIU == dSourceY) && (shpTarget.CellsSRC[section, (short)iEnd, (short)VisCellIndices.visCnnctType].ResultIU == shpTarget.CellsSRC[section, (short)iStart, (short)VisCellIndices.visCnnctType].ResultIU))
                            break;
                    }
                }
                else
                {
                    dSourceX = shpTarget.CellsSRC[section, (short)iStart, (short)VisCellIndices.visCnnctX].ResultIU;
                    for (iEnd = iFrom; (iStep > 0) ? iEnd <= iMax : iEnd >= iMax; iEnd += iStep)
                    {
                        celSource = shpTarget.CellsSRC[section, (short)iEnd, (short)VisCellIndices.visCnnctY];
                        if ((shpTarget.CellsSRC[section, (short)iEnd, (short)VisCellIndices.visCnnctX].ResultIU == dSourceX) && (shpTarget.CellsSRC[section, (short)iEnd, (short)VisCellIndices.visCnnctType].ResultIU == shpTarget.CellsSRC[section, (short)iStart, (short)VisCellIndices.visCnnctType].ResultIU))
                            break;
                    }
                }
                if (bDownwards)
                    answer = iFrom + 1 - celSource.Row;
                else
                    answer = celSource.Row - iFrom + 1;
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.getSkippedPoint", ex));
            }
            return answer;
        }

        private static void connectItems(Microsoft.Office.Interop.Visio.Shape shpItem, Microsoft.Office.Interop.Visio.Shape shpTarget, Microsoft.Office.Interop.Visio.Selection sel, int iPort, int iTo, int iStep, int iLastGoodPort, int iStart, int iPointType, bool bDownwards, bool bSourceIsHorizontal, bool bTargetIsHorizontal, double dLeft, double dRight, double dBottom, double dTop, ref List<(short Row, double X, double Y, byte pointType, bool isConnected, int shapeid, string formula, (short iSection, short iRow, bool isOneD, double locPinX, double locPinY, double width, double height) P)> cnxns)
        {
            try
            {
                for (int i = iPort; (iStep > 0) ? (i <= iTo) : (i >= iTo); i += iStep)
                {
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.connectItems", ex));
            }
        }

        /// <summary>
        /// Works like movePoint, except that it duplicates shpItem together with everything glued
        /// to it and glues the copy to row iPort instead of moving shpItem. Glue already on that
        /// row from any shape blocks it, because isAlreadyConnected gets no dictionary here.
        /// </summary>
        private static void connectPoint(Microsoft.Office.Interop.Visio.Shape shpItem, Microsoft.Office.Interop.Visio.Shape shpTarget, int iPort, int iStart, bool bDownwards, bool bSourceIsHorizontal, bool bTargetIsHorizontal, int iPointType, ref int iLastGoodPort, ref int iSkipped)
        {
            try
            {
                if (shpTarget.RowExists[(short)VisSectionIndices.visSectionConnectionPts, (short)iPort, 0] == 0)
                    return;
                if (shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iPort, (short)VisCellIndices.visCnnctD].ResultIU == 0 && shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iPort, (short)VisCellIndices.visCnnctType].ResultIU == iPointType)
                {

                    if (isAlreadyConnected(shpTarget, iPort, null))
                        return;
                    if (!ignorePoint(shpItem, shpTarget, iStart, iPort, bDownwards, bSourceIsHorizontal, bTargetIsHorizontal))
                    {
                        Microsoft.Office.Interop.Visio.Shape duplicate;
                        var dicShapes = new Dictionary<string, Microsoft.Office.Interop.Visio.Shape>();
                        // SelectConnected rebuilds the selection from shpItem, so Duplicate copies
                        // the item and its glued shapes together, and the new selection's primary
                        // item is the copy glued below.
                        _ = SelectConnected(shpItem, true, true, false, dicShapes);
                        shpItem.Application.ActiveWindow.Selection.Duplicate();
                        duplicate = shpItem.Application.ActiveWindow.Selection.PrimaryItem;

                        if (duplicate.OneD == 0)
                        {
                            duplicate.Cells["Connections.X1"].GlueTo(shpTarget.Cells["Connections.X" + (iPort + 1)]);
                        }
                        else
                        {
                            duplicate.Cells["BeginX"].GlueTo(shpTarget.Cells["Connections.X" + (iPort + 1)]);
                            duplicate.Cells["EndX"].GlueTo(getEndPoint(shpTarget.Cells["Connections.X" + (iPort + 1)]));
                        }

                        iLastGoodPort = iPort;
                        iSkipped = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicDrawing.connectPoint", ex));
            }
        }

        /// <summary>
        /// Returns true when a target point is not to be used for a copy of shpSource started at
        /// iOrigPoint. A point of another type is always ignored. A 2-D source with a single
        /// connection point accepts any same-type point. A 1-D source accepts only points on the
        /// origin's line, the same X when horizontal and the same Y otherwise.
        /// </summary>
        private static bool ignorePoint(Microsoft.Office.Interop.Visio.Shape shpSource, Microsoft.Office.Interop.Visio.Shape shpTarget, int iOrigPoint, int iTargetPoint, bool bDownwards, bool bSourceIsHorizontal, bool bTargetIsHorizontal)
        {
            double xSource, ySource, xTarget, yTarget;
            int iTypeSource = 0;
            xSource = shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iOrigPoint, (short)VisCellIndices.visCnnctX].ResultIU;
            ySource = shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iOrigPoint, (short)VisCellIndices.visCnnctY].ResultIU;
            iTypeSource = (int)shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iOrigPoint, (short)VisCellIndices.visCnnctType].ResultIU;
            xTarget = shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iTargetPoint, (short)VisCellIndices.visCnnctX].ResultIU;
            yTarget = shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iTargetPoint, (short)VisCellIndices.visCnnctY].ResultIU;
            if ((int)shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, (short)iTargetPoint, (short)VisCellIndices.visCnnctType].ResultIU != iTypeSource)
                return true;

            if (shpSource.OneD == 0)
            {
                if (shpSource.RowCount[(short)VisSectionIndices.visSectionConnectionPts] > 1)
                {
                    // For a 2-D source with several points: when its row 0 type equals the
                    // target's row 1 type and the target lies an odd number of rows above the
                    // origin, the point is accepted only if the source's first two points share an
                    // X at one decimal. In C# a negative odd difference leaves a remainder of −1,
                    // so rows below the origin skip this test and are accepted.
                    if (((int)shpSource.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, 0, (short)VisCellIndices.visCnnctType].ResultIU == (int)shpTarget.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, 1, (short)VisCellIndices.visCnnctType].ResultIU) &&
                        (((iTargetPoint - iOrigPoint) % 2) == 1))
                    {
                        if (((int)(double.Parse(shpSource.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, 0, (short)VisCellIndices.visCnnctX].ResultIU.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)) * 10000.0)) ==
                            ((int)(double.Parse(shpSource.CellsSRC[(short)VisSectionIndices.visSectionConnectionPts, 1, (short)VisCellIndices.visCnnctX].ResultIU.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)) * 10000.0)))
                            return false;

                        return true;
                    }
                    return false;
                }
                return false;
            }
            else if (bSourceIsHorizontal)
            {
                // Scaling by 10000 and truncating compares to four decimals: 2.00004 and 2.00001
                // both become 20000, while 2.0001 becomes 20001.
                if ((int)(xSource * 10000.0) == (int)(xTarget * 10000.0))
                    return false;
                return true;
            }
            else
            {
                if ((int)(ySource * 10000.0) == (int)(yTarget * 10000.0))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Returns the X cell of the first later row on the same Y as celIn's row, which gives the
        /// end point for 1-D glue. With no such row, the last row's X cell comes back; when celIn
        /// is already on the last row, the result is null.
        /// </summary>
        private static Microsoft.Office.Interop.Visio.Cell getEndPoint(Microsoft.Office.Interop.Visio.Cell celIn)
        {
            int iPoint1 = 0;
            int iTo;
            Microsoft.Office.Interop.Visio.Cell celOut = null;
            short section = (short)VisSectionIndices.visSectionConnectionPts;
            iPoint1 = celIn.Row;
            double dY = celIn.Shape.CellsSRC[section, (short)iPoint1, (short)VisCellIndices.visCnnctY].ResultIU;
            for (iTo = iPoint1 + 1; iTo <= celIn.Shape.RowCount[section] - 1; iTo++)
            {
                celOut = celIn.Shape.CellsSRC[section, (short)iTo, (short)VisCellIndices.visCnnctX];
                if (celOut.Shape.CellsSRC[section, (short)iTo, (short)VisCellIndices.visCnnctY].ResultIU == dY)
                    break;
            }
            return celOut;
        }

        /// <summary>
        /// True when a connect glues some shape to row iCnxn in the target's connection-point
        /// section. Without a dictionary any such glue counts. With one, only the first matching
        /// connect is examined, and it counts only if its shape is not in dicShapes.
        /// </summary>
        private static bool isAlreadyConnected(Microsoft.Office.Interop.Visio.Shape shpTarget, int iCnxn, Dictionary<string, Microsoft.Office.Interop.Visio.Shape> dicShapes)
        {
            for (int iGlue = 1; iGlue <= shpTarget.FromConnects.Count; iGlue++)
            {
                if ((shpTarget.FromConnects[iGlue].ToCell.Row == iCnxn) && (shpTarget.FromConnects[iGlue].ToCell.Section == (short)VisSectionIndices.visSectionConnectionPts))
                {
                    if (dicShapes != null)
                    {
                        if (dicShapes.ContainsKey(shpTarget.FromConnects[iGlue].FromSheet.NameID))
                            return false;
                        return true;
                    }
                    else
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether placing the pattern at iTargetPoint would land inside the selection's
        /// own bounding box. The offset between the origin point and the last free point is taken
        /// off the target point, the result is shifted by the item height where the orientation
        /// needs it, converted to page coordinates with XYToPage, and tested strictly against dLeft
        /// to dRight and dBottom to dTop. bTestPoint stays false, so no helper rectangle or line is
        /// drawn.
        /// </summary>
        private static bool isPointCovered(Microsoft.Office.Interop.Visio.Shape shpSource, Microsoft.Office.Interop.Visio.Shape shpTarget, int iOrigPoint, int iLastPoint, int iTargetPoint, bool bDownwards, bool bSourceIsHorizontal, bool bTargetIsHorizontal, double dLeft, double dRight, double dBottom, double dTop)
        {
            bool bTestPoint = false;
            double dyLast, dxLast;
            bool bCovered = false;
            double dX = 0;
            double dY = 0;
            double dySource = 0;
            double dyTarget = 0;
            double dxSource;
            double dxTarget;
            int iCounter = 0;
            Microsoft.Office.Interop.Visio.Shape shpRectangle = null;
            Microsoft.Office.Interop.Visio.Shape line = null;
            double dHeight;
            short section = (short)VisSectionIndices.visSectionConnectionPts;
            // dHeight is the selection box extent picked by getHeight, added to the Y offset in
            // the height-shifted cases below.
            dHeight = getHeight(shpSource, dLeft, dRight, dBottom, dTop);
            if (bTestPoint)
                shpRectangle = shpSource.ContainingPage.DrawRectangle(dLeft, dBottom, dRight, dTop);
            dxSource = shpTarget.CellsSRC[section, (short)iOrigPoint, (short)VisCellIndices.visCnnctX].ResultIU;
            dySource = shpTarget.CellsSRC[section, (short)iOrigPoint, (short)VisCellIndices.visCnnctY].ResultIU;
            dxLast = shpTarget.CellsSRC[section, (short)iLastPoint, (short)VisCellIndices.visCnnctX].ResultIU;
            dyLast = shpTarget.CellsSRC[section, (short)iLastPoint, (short)VisCellIndices.visCnnctY].ResultIU;
            dxTarget = shpTarget.CellsSRC[section, (short)iTargetPoint, (short)VisCellIndices.visCnnctX].ResultIU;
            dyTarget = shpTarget.CellsSRC[section, (short)iTargetPoint, (short)VisCellIndices.visCnnctY].ResultIU;
            // Worked case without a height shift: origin X 1.0, last free X 1.5 and target X 2.0
            // give a local X of 2.0 − 0.5 = 1.5 before conversion to page coordinates.
            if (!bDownwards)
            {
                if (bTargetIsHorizontal)
                {
                    if (shpSource.OneD == 0) // rotated shape
                        shpTarget.XYToPage(dxTarget - (dxLast - dxSource), dyTarget - (dyLast - dySource) + dHeight - shpSource.Cells["LocPinX"].ResultIU, out dX, out dY);
                    else
                        shpTarget.XYToPage(dxTarget - (dxLast - dxSource), dyTarget - (dyLast - dySource), out dX, out dY);
                }
                else
                {
                    if (shpSource.OneD == 0) // rotated shape
                        shpTarget.XYToPage(dxTarget - (dxLast - dxSource), dyTarget - (dyLast - dySource), out dX, out dY);
                    else
                        shpTarget.XYToPage(dxTarget - (dxLast - dxSource), dyTarget - (dyLast - dySource), out dX, out dY);
                }
            }
            else
            {
                if (bTargetIsHorizontal)
                {
                    if (shpSource.OneD == 0) // rotated shape
                        shpTarget.XYToPage(dxTarget - (dxLast - dxSource), dyTarget - (dyLast - dySource) + dHeight - shpSource.Cells["LocPinX"].ResultIU, out dX, out dY);
                    else
                        shpTarget.XYToPage(dxTarget - (dxLast - dxSource), dyTarget - (dyLast - dySource) + dHeight, out dX, out dY);
                }
                else
                    shpTarget.XYToPage(dxTarget - (dxLast - dxSource), dyTarget - (dyLast - dySource) + dHeight - shpSource.Cells["LocPinY"].ResultIU, out dX, out dY);
            }
            // For a vertical target, the point must keep the origin's X at one decimal to be
            // tested against the box; any other X counts as covered. A horizontal target applies
            // the same rule to Y.
            if (!bTargetIsHorizontal)
            {
                if (bTestPoint)
                    line = shpSource.ContainingPage.DrawLine(0, 0, dX, dY);
                //keep the same x, otherwise if your snap-in card is sticking out it will cancel any attempt to add more
                if (System.Convert.ToDouble(dxTarget.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)) == System.Convert.ToDouble(dxSource.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)))
                {
                    if (dX > dLeft && dX < dRight && dY > dBottom && dY < dTop)
                        iCounter = 1;

                    if (iCounter > 0)
                        bCovered = true;
                }
                else
                    bCovered = true;
            }
            else
            {
                if (System.Convert.ToDouble(dyTarget.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)) == System.Convert.ToDouble(dySource.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)))
                {
                    if (bTestPoint)
                        line = shpSource.ContainingPage.DrawLine(0, 0, dX, dY);

                    if (dX > dLeft && dX < dRight && dY > dBottom && dY < dTop)
                        iCounter = 1;

                    if (iCounter > 0)
                        bCovered = true;
                }
                else
                {
                    if (bTestPoint)
                        line = shpSource.ContainingPage.DrawLine(0, 0, dX, dY);
                    bCovered = true;
                }
            }
            if (bTestPoint)
            {
                shpRectangle.Delete();
                if (line != null)
                    line.Delete();
            }
            return bCovered;
        }

        /// <summary>
        /// Returns either the width or the height of the selection box: for a 2-D item, the width
        /// when its angle truncates to 0 at four decimals and the height otherwise; for a 1-D item,
        /// the height when both ends share Y and the width otherwise.
        /// </summary>
        private static double getHeight(Microsoft.Office.Interop.Visio.Shape shpSource, double dLeft, double dRight, double dBottom, double dTop)
        {
            if (shpSource.OneD == 0)
            {
                if ((int)(shpSource.Cells["Angle"].ResultIU * 10000.0) == 0)
                    return System.Math.Abs(dRight - dLeft);
                else
                    return System.Math.Abs(dTop - dBottom);
            }
            else
            {
                if ((int)(shpSource.Cells["BeginY"].ResultIU * 10000.0) == (int)(shpSource.Cells["EndY"].ResultIU * 10000.0))
                    return System.Math.Abs(dTop - dBottom);
                else
                    return System.Math.Abs(dRight - dLeft);
            }
        }

        /// <summary>
        /// Calls nest: every Begin needs a matching End, and VisEventProc stays silent until the
        /// count is back at zero.
        /// </summary>
        [CLSCompliant(false)]
        public void BeginEventExcludeRange()
        {
            this.excludingDocumentEvents += 1;
        }

        [CLSCompliant(false)]
        public void EndEventExcludeRange()
        {
            // The guard stops an unmatched End from driving the count below zero.
            if (this.excludingDocumentEvents > 0)
            {
                this.excludingDocumentEvents -= 1;
            }
        }

        /// <summary>
        /// For each advised event, disables it, removes it from the event list, releases the COM
        /// wrapper and clears the field, so a second call does nothing for events already removed.
        /// Fields never advised are null and skipped. An exception stops the remaining removals and
        /// is handed to the logging and display helpers.
        /// </summary>
        private void UnAdviseEvents()
        {
            try
            {
                if (this.masterAddedEvent != null)
                {
                    this.masterAddedEvent.Enabled = 0;
                    this.masterAddedEvent.Delete();
                    Marshal.ReleaseComObject(this.masterAddedEvent);
                    this.masterAddedEvent = null;
                }
                if (this.connectionsAddedEvent != null)
                {
                    this.connectionsAddedEvent.Enabled = 0;
                    this.connectionsAddedEvent.Delete();
                    Marshal.ReleaseComObject(this.connectionsAddedEvent);
                    this.connectionsAddedEvent = null;
                }
                if (this.connectionsDeletedEvent != null)
                {
                    this.connectionsDeletedEvent.Enabled = 0;
                    this.connectionsDeletedEvent.Delete();
                    Marshal.ReleaseComObject(this.connectionsDeletedEvent);
                    this.connectionsDeletedEvent = null;
                }
                if (this.shapeAddedEvent != null)
                {
                    this.shapeAddedEvent.Enabled = 0;
                    this.shapeAddedEvent.Delete();
                    Marshal.ReleaseComObject(this.shapeAddedEvent);
                    this.shapeAddedEvent = null;
                }
                if (this.selectionDeletedEvent != null)
                {
                    this.selectionDeletedEvent.Enabled = 0;
                    this.selectionDeletedEvent.Delete();
                    Marshal.ReleaseComObject(this.selectionDeletedEvent);
                    this.selectionDeletedEvent = null;
                }
                if (this.pageAddedEvent != null)
                {
                    this.pageAddedEvent.Enabled = 0;
                    this.pageAddedEvent.Delete();
                    Marshal.ReleaseComObject(this.pageAddedEvent);
                    this.pageAddedEvent = null;
                }
                if (this.pageDeletedEvent != null)
                {
                    this.pageDeletedEvent.Enabled = 0;
                    this.pageDeletedEvent.Delete();
                    Marshal.ReleaseComObject(this.pageDeletedEvent);
                    this.pageDeletedEvent = null;
                }
                if (this.pageChangedEvent != null)
                {
                    this.pageChangedEvent.Enabled = 0;
                    this.pageChangedEvent.Delete();
                    Marshal.ReleaseComObject(this.pageChangedEvent);
                    this.pageChangedEvent = null;
                }
                if (this.beforeShapeTextEditEvent != null)
                {
                    this.beforeShapeTextEditEvent.Enabled = 0;
                    this.beforeShapeTextEditEvent.Delete();
                    Marshal.ReleaseComObject(this.beforeShapeTextEditEvent);
                    this.beforeShapeTextEditEvent = null;
                }
                if (this.textChangedEvent != null)
                {
                    this.textChangedEvent.Enabled = 0;
                    this.textChangedEvent.Delete();
                    Marshal.ReleaseComObject(this.textChangedEvent);
                    this.textChangedEvent = null;
                }
                if (this.formulaChangedEvent != null)
                {
                    this.formulaChangedEvent.Enabled = 0;
                    this.formulaChangedEvent.Delete();
                    Marshal.ReleaseComObject(this.formulaChangedEvent);
                    this.formulaChangedEvent = null;
                }
                if (this.docSavedEvent != null)
                {
                    this.docSavedEvent.Enabled = 0;
                    this.docSavedEvent.Delete();
                    Marshal.ReleaseComObject(this.docSavedEvent);
                    this.docSavedEvent = null;
                }
                if (this.docSavedAsEvent != null)
                {
                    this.docSavedAsEvent.Enabled = 0;
                    this.docSavedAsEvent.Delete();
                    Marshal.ReleaseComObject(this.docSavedAsEvent);
                    this.docSavedAsEvent = null;
                }
            }
            catch (Exception ex)
            {

                LogException(ex);
                DisplayException(Globals.ThisAddIn.Application, ex);
            }
        }

        [CLSCompliant(false)]
        public void ExcludeEvents(bool exclude)
        {
        }

        /// <summary>
        /// Visio calls this for the events advised in AddAdviseEvents. Everything is ignored during
        /// undo or redo, so a redone page add gets no second border drop from here, and while an
        /// exclude range is open. The return value is null on every path.
        /// </summary>
        public object VisEventProc(short nEventCode, object pSourceObj, int nEventID, int nEventSeqNum, object pSubjectObj, object vMoreInfo)
        {
            try
            {
                if (this.visioApplication.IsUndoingOrRedoing) { return null; }
                if (this.excludingDocumentEvents > 0) { return null; }

                // Master added...
                if (nEventCode == unchecked((short)((int)VisEventCodes.visEvtAdd + (int)VisEventCodes.visEvtMaster)))
                {
                    // visEvtAdd is 0x8000, so its sum with the object code exceeds short.MaxValue,
                    // and unchecked wraps it to the negative short that Visio passes in
                    // nEventCode. The subject is cast with as, so a subject that is not a master
                    // is skipped.
                    Microsoft.Office.Interop.Visio.Master master = pSubjectObj as Microsoft.Office.Interop.Visio.Master;
                    if (master != null)
                    {
                        this.HandleMasterAddedEvent(master);
                    }
                }
                // Page added...
                else if (nEventCode == unchecked((short)((int)VisEventCodes.visEvtAdd + (int)VisEventCodes.visEvtPage)))
                {
                    // Only foreground pages get the border; background pages are left alone. The
                    // border master is fetched by name from this drawing, and a missing master
                    // throws into the catch below.
                    if (pSubjectObj is Microsoft.Office.Interop.Visio.Page page && page.Type == (short)Microsoft.Office.Interop.Visio.VisPageTypes.visTypeForeground)
                    {
                        // Add border shape to page
                        page.Drop(visioDocument.Masters["Peltelin Border"], 0, 0);
                    }
                }
            }
            catch (Exception ex)
            {

                LogException(ex);
                DisplayException(Globals.ThisAddIn.Application, ex);
            }
            return null;
        }

        public static void SetCountry()
        {
        }

        /// <summary>
        /// Each AddAdvise result is stored in its field so that UnAdviseEvents can remove it; the
        /// two empty strings leave the sink IID and the target arguments unset.
        /// </summary>
        private void AddAdviseEvents()
        {
            // The two events VisEventProc handles, advised on this drawing only.
            this.masterAddedEvent = this.visioDocument.EventList.AddAdvise(unchecked((short)((int)VisEventCodes.visEvtAdd + (int)VisEventCodes.visEvtMaster)), this, "", "");
            this.pageAddedEvent = this.visioDocument.EventList.AddAdvise(unchecked((short)((int)VisEventCodes.visEvtAdd + (int)VisEventCodes.visEvtPage)), this, "", "");
        }

        /// <summary>
        /// The view model is looked up by this document's ID; the null-conditional call does
        /// nothing when none is registered.
        /// </summary>
        private void OpenAnchorBar()
        {
            Globals.ThisAddIn.AppVm.GetDocumentVm(this.visioDocument.ID)?.MaximizeAnchorWindow(ViewHelpers.eAnchorWindowType.Application);
        }

        private void HandleMasterAddedEvent(Microsoft.Office.Interop.Visio.Master master)
        {
        }

        private void LogException(Exception ex)
        {
        }

        private void DisplayException(object app, Exception ex)
        {
        }

        /// <summary>
        /// Dispose(true) removes the Visio event advises, and SuppressFinalize stops the finalizer
        /// from running afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Events are removed only on an explicit Dispose; the finalizer passes false, so COM
        /// objects are not touched from the finalizer thread. disposed is set either way, so later
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed && disposing)
            {
                UnAdviseEvents();
            }
            disposed = true;
        }

        ~nicDrawing()
        {
            Dispose(false);
        }

        /// <summary>
        /// A master qualifies when its first shape (Shapes is one-based) has a Prop.ProductLine
        /// cell; IsNicShape applies the same test to a shape.
        /// </summary>
        public static bool IsNicMaster(Microsoft.Office.Interop.Visio.Master master)
        {
            if (master == null) return false;
            return master.Shapes[1].CellExistsU["Prop.ProductLine", 0] != 0;
        }

        /// <summary>
        /// Returns the Prop.ProductNumber text, or an empty string for a null shape or one without
        /// that cell; GetPartNumber does the same for Prop.PartNumber.
        /// </summary>
        public static string GetProdNumber(Microsoft.Office.Interop.Visio.Shape shape)
        {
            if (shape == null) return string.Empty;
            if (shape.CellExistsU["Prop.ProductNumber", 0] != 0)
            {
                return shape.CellsU["Prop.ProductNumber"].ResultStrU[""];
            }
            return string.Empty;
        }

        public static string GetPartNumber(Microsoft.Office.Interop.Visio.Shape shape)
        {
            if (shape == null) return string.Empty;
            if (shape.CellExistsU["Prop.PartNumber", 0] != 0)
            {
                return shape.CellsU["Prop.PartNumber"].ResultStrU[""];
            }
            return string.Empty;
        }

        /// <summary>
        /// Points the shape's PartNumber at an entry in that cell's own Format list instead of
        /// storing text: INDEX picks the entry at the product's zero-based position in its master's
        /// product list, so the third product gives =INDEX(2,Prop.PartNumber.Format). Returns false
        /// when the shape is null or lacks the cell.
        /// </summary>
        public static bool SetPartNumber(Microsoft.Office.Interop.Visio.Shape shape, nicProduct product)
        {
            if (shape == null) return false;

            if (shape.CellExistsU["Prop.PartNumber", 0] != 0)
            {
                int index = product.Master.Products.IndexOf(product);
                shape.CellsU["Prop.PartNumber"].FormulaU = string.Format("=INDEX({0},{1}{2}.Format)", index, "Prop.", "PartNumber");
                return true;
            }
            return false;
        }

        public static bool IsNicShape(Microsoft.Office.Interop.Visio.Shape shape)
        {
            if (shape == null) return false;
            return shape.CellExistsU["Prop.ProductLine", 0] != 0;
        }

        /// <summary>
        /// The test needs a User.ShapeClass cell whose value is exactly 7; a missing cell or any
        /// other value gives false.
        /// </summary>
        public static bool IsVNEShape(Microsoft.Office.Interop.Visio.Shape shape)
        {
            if (shape == null) return false;
            if (shape.CellExistsU["User.ShapeClass", 0] == 0) return false;
            return shape.CellsU["User.ShapeClass"].ResultIU == 7;
        }

        /// <summary>
        /// For a 2-D shape, the angle in radians is rounded to a whole number first, so any angle
        /// with magnitude below 0.5 counts as horizontal, and since Convert.ToInt32 rounds halves
        /// to even, exactly 0.5 does too. For a 1-D shape, BeginY and EndY are rounded to whole
        /// units before they are compared, so 1.2 and 1.4 count as level while 1.4 and 1.6 do not.
        /// </summary>
        public static bool IsHorizontal(Microsoft.Office.Interop.Visio.Shape shape)
        {
            if (shape == null) return false;
            if (shape.OneD == 0)
            {
                int iAngle = Convert.ToInt32(shape.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormAngle].ResultIU);
                return iAngle * 10000 == 0;
            }
            else
            {
                int iBegin = Convert.ToInt32(shape.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXForm1D, (short)VisCellIndices.vis1DBeginY].ResultIU);
                int iEnd = Convert.ToInt32(shape.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXForm1D, (short)VisCellIndices.vis1DEndY].ResultIU);

                return (iBegin * 10000 == iEnd * 10000);
            }
        }

        /// <summary>
        /// Gives the one-based row for cells in the connection-point and object sections, and 0
        /// for any other section.
        /// </summary>
        public static int GetPosition(Microsoft.Office.Interop.Visio.Cell cnxn)
        {
            int answer = 0;
            if (cnxn.Section == (short)VisSectionIndices.visSectionConnectionPts)
                answer = cnxn.Row + 1;
            else if (cnxn.Section == (short)VisSectionIndices.visSectionObject)
                answer = cnxn.Row + 1;
            return answer;
        }

        /// <summary>
        /// Returns the sheet the shape's first outgoing connect goes to (Connects is one-based), or
        /// null when the shape is null or has no outgoing connects.
        /// </summary>
        public static Shape GetGluedToShape(Shape shape)
        {
            if (shape == null || shape.Connects.Count == 0)
                return null;

            return shape.Connects[1].ToSheet;
        }
    }
}
