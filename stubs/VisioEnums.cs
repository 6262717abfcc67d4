// Stand-in for the Visio host's enumerations (Microsoft.Office.Interop.Visio): only the members the
// add-in uses, each with the host's own numeric value. Not a rebuild of the Visio type library.
namespace Microsoft.Office.Interop.Visio
{
    /// <summary>
    /// In this stub this enumeration is backed by short, like VisRowIndices and VisCellIndices
    /// below, whereas the Visio interop library's enumerations, imported from its COM type library,
    /// are int-based.
    /// </summary>
    public enum VisSectionIndices : short
    {
        visSectionObject = 1, visSectionConnectionPts = 7, visSectionControls = 9,
        visSectionLayer = 241, visSectionUser = 242, visSectionProp = 243, visSectionHyperlink = 244
    }

    public enum VisRowIndices : short
    {
        visRowXFormOut = 1, visRowXForm1D = 4, visRowPage = 10, visRowLock = 15, visRowMisc = 17,
        visRowRulerGrid = 18, visRowPrintProperties = 25
    }

    public enum VisCellIndices : short
    {
        visXFormPinX = 0, visXFormPinY = 1, visXFormWidth = 2, visXFormHeight = 3, visXFormLocPinX = 4,
        visXFormLocPinY = 5, visXFormAngle = 6,
        vis1DBeginX = 0, vis1DBeginY = 1, vis1DEndX = 2, vis1DEndY = 3,
        visCnnctX = 0, visCnnctY = 1, visCnnctDirX = 2, visCnnctDirY = 3, visCnnctType = 4, visCnnctD = 5,
        visCtlX = 0, visCtlY = 1,
        visCustPropsValue = 0, visCustPropsPrompt = 1, visCustPropsLabel = 2, visCustPropsFormat = 3,
        visCustPropsSortKey = 4, visCustPropsType = 5, visCustPropsInvisible = 6, visCustPropsAsk = 7,
        visUserValue = 0, visUserPrompt = 1,
        visLayerVisible = 4, visLayerPrint = 5,
        visHideText = 5,
        visPageWidth = 0, visPageHeight = 1,
        visPrintPropertiesLeftMargin = 0, visPrintPropertiesRightMargin = 1,
        visPrintPropertiesTopMargin = 2, visPrintPropertiesBottomMargin = 3
    }

    public enum VisCellVals { visXFormResizeDontCare = 0 }

    public enum VisEventCodes
    {
        visEvtWindow = 1, visEvtDoc = 2, visEvtStyle = 4, visEvtMaster = 8, visEvtPage = 16, visEvtShape = 64,
        visEvtConnect = 256, visEvtDel = 16384, visEvtAdd = -32768,
        visEvtCodeDocCreate = 1, visEvtCodeDocOpen = 2, visEvtCodeWinOnAddonKeyMSG = 708
    }

    public enum VisBoundingBoxArgs { visBBoxUprightWH = 1, visBBoxUprightText = 2, visBBoxExtents = 4 }
    public enum VisConnectedShapesFlags { visConnectedShapesAllNodes = 0, visConnectedShapesIncomingNodes = 1, visConnectedShapesOutgoingNodes = 2 }
    public enum VisGluedShapesFlags
    {
        visGluedShapesAll1D = 0, visGluedShapesIncoming1D = 1, visGluedShapesOutgoing1D = 2,
        visGluedShapesAll2D = 3, visGluedShapesIncoming2D = 4, visGluedShapesOutgoing2D = 5
    }
    public enum VisContainerNested { visContainerIncludeNested = 0, visContainerExcludeNested = 1 }
    public enum VisDocumentTypes { visTypeDrawing = 1, visTypeStencil = 2, visTypeTemplate = 3 }
    public enum VisExistsFlags { visExistsAnywhere = 0, visExistsLocally = 1 }
    public enum VisIconFormatTypes { visIconFormatVisio = 0, visIconFormatBMP = 1 }
    public enum VisMasterTypes { visTypeMaster = 1 }
    public enum VisMatchByFlags { visMatchID = 0, visMatchName = 1 }
    public enum VisOpenSaveArgs { visOpenCopy = 1, visOpenRO = 2, visOpenDocked = 4, visOpenHidden = 64 }
    public enum VisPageTypes { visTypeForeground = 1, visTypeBackground = 2 }
    public enum VisSelectArgs { visDeselect = 1, visSelect = 2, visSubSelect = 3, visSelectAll = 4, visDeselectAll = 256 }
    public enum VisSelectMode { visSelModeSkipSuper = 256, visSelModeOnlySuper = 512, visSelModeSkipSub = 1024, visSelModeOnlySub = 2048 }
    public enum VisSelectionTypes { visSelTypeEmpty = 0, visSelTypeAll = 1, visSelTypeSingle = 2, visSelTypeByLayer = 3, visSelTypeByType = 4, visSelTypeByMaster = 5 }
    public enum VisShapeStatuses { visStatNormal = 0 }
    public enum VisStatCodes { visStatOK = 0 }
    public enum VisUniqueIDArgs { visGetGUID = 0, visGetOrMakeGUID = 1, visDeleteGUID = 2 }
    public enum VisWinTypes { visDrawing = 1, visStencil = 2, visSheet = 3, visAnchorBarAddon = 10, visPageWin = 128 }
    public enum VisWindowStates
    {
        visWSFloating = 1, visWSDockedLeft = 2, visWSDockedTop = 4, visWSDockedRight = 8, visWSDockedBottom = 16,
        visWSMaximized = 32, visWSMinimized = 64, visWSRestored = 128, visWSAnchorTop = 512, visWSVisible = 1073741824
    }
}
