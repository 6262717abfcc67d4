using MellaLor.Logging;
using Microsoft.Office.Interop.Visio;
using System;

namespace MellaLor
{
    /// <summary>
    /// Receives the application events the add-in advises (ThisAddIn.ConnectBasicEvents and
    /// ConnectEvents) and hands each on to the add-in.
    /// </summary>
    public class EventSink : IVisEventProc
    {
        public object VisEventProc(short nEventCode, object pSourceObj, int nEventID, int nEventSeqNum, object pSubjectObj, object vMoreInfo)
        {
            try
            {
                switch (nEventCode)
                {
                    case (short)VisEventCodes.visEvtCodeDocCreate:
                    case (short)VisEventCodes.visEvtCodeDocOpen:
                        Globals.ThisAddIn.RegisterVisioDocument(pSubjectObj as Document);
                        break;
                    case (short)(VisEventCodes.visEvtDel + (int)VisEventCodes.visEvtDoc):
                        Globals.ThisAddIn.UnRegisterVisioDocument(pSubjectObj as Document);
                        break;
                    case (short)VisEventCodes.visEvtCodeWinOnAddonKeyMSG:
                        var msg = (MSGWrap)pSubjectObj;
                        // F1 down (WM_KEYDOWN, key 112) opens help; a WM_CHAR of 112 is the letter p.
                        if (msg.message == 256 && msg.wParam == 112) return Globals.ThisAddIn.VisioApplication_MessageForAddon(msg);
                        return Globals.ThisAddIn.AppVm.MessageForAddon(msg);
                }
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("EventSink.VisEventProc", ex));
            }
            return null;
        }
    }
}
