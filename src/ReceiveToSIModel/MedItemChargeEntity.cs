/*
 * Holds ChargeID, ChargeNo and UpdateUserID, plus an IsCharge kept as an int rather than a bool.
 */
using System;

namespace IxviTra.Adapter.ReceiveToSIModel
{
    [Serializable]
    public class MedItemChargeEntity
    {
        public string ChargeID { get; set; }

        public string ChargeNo { get; set; }

        public int IsCharge { get; set; }

        public string UpdateUserID { get; set; }
    }
}
