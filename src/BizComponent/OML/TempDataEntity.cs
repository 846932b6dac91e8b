/*
 * Holds one row of the item lookup joined across the order, visit, code set, ward and bed tables.
 * GetTempDataByItemNo fills it by matching result column names to these property names, and the
 * class is marked Serializable.
 */
using System;

namespace IxviTra.Adapter.BizComponent.OML
{
    [Serializable]
    public class TempDataEntity
    {
        public string OrderNo { get; set; }
        public bool IsSelf { get; set; }

        public string ItemNo { get; set; }
       
        public string InvNo { get; set; }

        public short InvLoc { get; set; }

        public short FeeType { get; set; }

        public int MedType { get; set; }

        public int? DrugDays { get; set; }

        public decimal TotQty { get; set; }

        public string PairNo { get; set; }
        
        public string WardName { get; set; }

        public string Ward { get; set; }

        public string BedNo { get; set; }

        public string RoomBed { get; set; }

        /// <summary>
        /// Emergency-visit bed, read from the eb alias. BedNo and RoomBed come from the inpatient
        /// bed instead.
        /// </summary>
        public string EBedNo { get; set; }

        public string ERoomBed { get; set; }

        public string VisitNo { get; set; }

        public string ChartNo { get; set; }
    }
}
