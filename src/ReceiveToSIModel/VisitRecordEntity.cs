/*
 * Serializable holder with a single VisitNo string, which is null until set.
 */
using System;

namespace IxviTra.Adapter.ReceiveToSIModel
{
    [Serializable]
    public class VisitRecordEntity
    {
        public string VisitNo { get; set; }
    }
}
