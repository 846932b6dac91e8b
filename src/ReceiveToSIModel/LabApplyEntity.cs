/*
 * Serializable holder for one LabApply record. It has an apply number, a barcode and groups of
 * time, user, department and flag values for the collection, receive, back, pack and send steps.
 * Every date and flag is nullable, so a step that has not been set stays null rather than
 * defaulting to DateTime.MinValue or zero.
 */
using System;

namespace IxviTra.Adapter.ReceiveToSIModel
{
    [Serializable]
    public class LabApplyEntity
    {
        public string ApplyNo { get; set; }

        public string BarCode { get; set; }

        public DateTime? CollectionTime { get; set; }

        public string CollectionUserId { get; set; }

        public int? CollectionFlag { get; set; }

        public string CollectionDivNo { get; set; }

        public string CollectionDivName { get; set; }

        public DateTime? ReceiveTime { get; set; }

        public string ReceiveUserId { get; set; }

        public string ReceiveUserName { get; set; }

        public string ReceiveDepartNo { get; set; }

        public string ReceiveDepartName { get; set; }

        public int? ReceiveFlag { get; set; }

        public DateTime? BackTime { get; set; }

        public string BackUserId { get; set; }

        public string BackUserName { get; set; }

        public string BackReason { get; set; }

        public int? BackFlag { get; set; }

        /// <summary>
        /// PackFlag stands alone: unlike the other steps, it has no time or user properties beside
        /// it.
        /// </summary>
        public int? PackFlag { get; set; }

        public DateTime? SendTime { get; set; }

        public string SendUserId { get; set; }

        public string SendUserName { get; set; }

        public int? SendFlag { get; set; }
    }
}
