using System;
using System.Data;

namespace LORVAVEX.PROCNASA.BackgroundTask
{
    /// <summary>
    /// One step reported by a background process. StepCustom names the step (SHOWSPLASH,
    /// SETDATASOURCE, MARKROW, FINISHED, ERROR...) and the other members carry its data.
    /// </summary>
    public class CLS_BackgroundResponseInfo
    {
        public string StepCustom { get; set; }
        public string MssgGral { get; set; }
        public string MssgDet { get; set; }
        public string MssgError { get; set; }
        public string StrValue { get; set; }
        public DataTable TableValue { get; set; }
        public bool BoolValue { get; set; }
        public int IntValue { get; set; }
    }

    /// <summary>
    /// Hands each step of a background process to whoever subscribed to Response (a form, an
    /// example or a test).
    /// </summary>
    public class CLS_BackgroundCallBack
    {
        public event EventHandler<CLS_BackgroundResponseInfo> Response;

        public void FireEvent(CLS_BackgroundResponseInfo Info)
        {
            try
            {
                Response?.Invoke(this, Info);
            }
            catch (Exception ex)
            {
                throw new Exception("FireEvent: " + ex.Message);
            }
        }
    }
}
