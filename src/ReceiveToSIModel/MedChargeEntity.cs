/*
 * Serializable holder for one MedCharge record, with all its values as settable properties. Unlike
 * LabApplyEntity, its numbers, flags and dates are non-nullable, so a new instance holds zero,
 * false and DateTime.MinValue until it is set.
 */
using System;

namespace IxviTra.Adapter.ReceiveToSIModel
{
    [Serializable]
    public class MedChargeEntity
    {
        public string ChargeID { get; set; }

        public string VisitNo { get; set; }

        public string SystemId { get; set; }

        public int MedType { get; set; }

        public DateTime ExecDate { get; set; }

        public string ItemCode { get; set; }

        public decimal TotQty { get; set; }

        public short TotDay { get; set; }

        /// <summary>
        /// IsCharge is a bool here, while MedItemChargeEntity holds it as an int.
        /// </summary>
        public bool IsCharge { get; set; }

        public bool IsSelf { get; set; }

        public byte FeeType { get; set; }

        /// <summary>
        /// The amounts are decimal, so they keep exact base-ten values with no binary
        /// floating-point rounding.
        /// </summary>
        public decimal OrigAmt { get; set; }

        public decimal DiscountAmt { get; set; }

        public decimal AddAmt { get; set; }

        public decimal FeePayAmt { get; set; }

        public string ChargeUser { get; set; }

        public DateTime ChargeTime { get; set; }

        public string PayNo { get; set; }

        public string Remark { get; set; }

        public string ChargeStatus { get; set; }

        public string UpdateUser { get; set; }

        public DateTime UpdateTime { get; set; }

        public string InvNo { get; set; }

        public short InvLoc { get; set; }

        public int PairNo { get; set; }

        public string Ward { get; set; }

        public string RoomBed { get; set; }

        public string ItemNo { get; set; }

        public string ChargNo { get; set; }

        public int PayNoType { get; set; }
    }
}
