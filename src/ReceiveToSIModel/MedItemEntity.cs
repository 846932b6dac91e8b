/*
 * Holds an item's ItemNo, OrderNo and LISBarcode, its bool IsCharge with ChargeNo, and the
 * updating user.
 */
using System;

namespace IxviTra.Adapter.ReceiveToSIModel
{
    [Serializable]
    public class MedItemEntity
    {
        public string ItemNo { get; set; }

        public string OrderNo { get; set; }

        public string LISBarcode { get; set; }

        public bool IsCharge { get; set; }

        public string ChargeNo { get; set; }

        public string UpdateUser { get; set; }
    }
}
